using Tortarix.Projects;

namespace Tortarix.UI.Studio.Startup;

/// <summary>Turns the first-run experience answer into the settings it decides.</summary>
internal static class FirstLaunchDefaults
{
    /// <summary>
    /// Sets the arrangement mode the startup dialog paired with the answer. IntroCompleted is left
    /// alone: the main window shows the intro guide while it is false.
    /// </summary>
    public static void Apply(UserSettings settings, StartingExperience experience) =>
        settings.ArrangementMode = experience == StartingExperience.NewToMusicSoftware
            ? ArrangementMode.Sections
            : ArrangementMode.FreeForm;
}
