using Tortarix.Projects;

namespace Tortarix.UI.Studio.Startup;

/// <summary>The user's saved preferences and window state, written as JSON by <see cref="UserSettingsStore"/>.</summary>
public sealed class UserSettings
{
    /// <summary>Overrides the catalog's instruments folder when set.</summary>
    public string? InstrumentsPath { get; set; }
    public List<string> Vst3ScanPaths { get; set; } = [];
    public string? AudioOutputDevice { get; set; }
    public ArrangementMode ArrangementMode { get; set; } = ArrangementMode.Sections;
    public bool IntroCompleted { get; set; }
    public bool KeyboardHintCollapsed { get; set; }
    public bool TheoryPanelCollapsed { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>Window geometry; 0 means it was never saved.</summary>
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public double WindowX { get; set; }
    public double WindowY { get; set; }
}
