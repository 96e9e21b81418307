namespace Tortarix.UI.Studio.Settings;

/// <summary>The values the settings dialog edits; AppSettingsService applies them.</summary>
internal sealed class SettingsDialogViewModel
{
    private readonly List<string> _vst3ScanPaths;

    public SettingsDialogViewModel(double bpm, int keyIndex, bool loop, int genreIndex,
        int chordComplexityIndex, string? instrumentsPath, IEnumerable<string> vst3Paths,
        int outputDeviceIndex)
    {
        Bpm = bpm;
        SelectedKeyIndex = keyIndex;
        LoopEnabled = loop;
        SelectedGenreIndex = genreIndex;
        SelectedChordComplexityIndex = chordComplexityIndex;
        InstrumentsPath = instrumentsPath ?? "";
        _vst3ScanPaths = [.. vst3Paths];
        SelectedOutputDeviceIndex = outputDeviceIndex;
    }

    public double Bpm { get; set; }
    public int SelectedKeyIndex { get; set; }
    public bool LoopEnabled { get; set; }
    public int SelectedGenreIndex { get; set; }
    public int SelectedChordComplexityIndex { get; set; }
    public string InstrumentsPath { get; set; }
    public int SelectedOutputDeviceIndex { get; set; }
    public IReadOnlyList<string> Vst3ScanPaths => _vst3ScanPaths;

    /// <summary>
    /// With no folders chosen yet, the platform's standard VST3 folders are listed. The tree names
    /// only the Windows one; the macOS and Linux ones are the folders the VST3 format defines.
    /// </summary>
    public void InitDefaultVst3Paths()
    {
        if (_vst3ScanPaths.Count > 0) return;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
            _vst3ScanPaths.Add(@"C:\Program Files\Common Files\VST3");
        else if (OperatingSystem.IsMacOS())
            _vst3ScanPaths.AddRange(["/Library/Audio/Plug-Ins/VST3", Path.Combine(home, "Library/Audio/Plug-Ins/VST3")]);
        else
            _vst3ScanPaths.AddRange([Path.Combine(home, ".vst3"), "/usr/lib/vst3", "/usr/local/lib/vst3"]);
    }

    /// <summary>Adds a folder unless it is listed already.</summary>
    public void AddVst3Path(string path)
    {
        if (!_vst3ScanPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
            _vst3ScanPaths.Add(path);
    }

    /// <summary>Removes the folder at the index; an index outside the list (-1: none selected) does nothing.</summary>
    public void RemoveVst3PathAt(int index)
    {
        if (index >= 0 && index < _vst3ScanPaths.Count)
            _vst3ScanPaths.RemoveAt(index);
    }
}
