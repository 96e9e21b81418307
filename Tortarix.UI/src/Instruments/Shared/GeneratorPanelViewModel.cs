using Tortarix.Generative;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Instruments.Shared.ComposeTools;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The generator panel's state: the open pane, the method and its settings the panes edit, and
/// the last generated versions. The panes read it when they generate.
/// </summary>
internal sealed class GeneratorPanelViewModel : ViewModelBase
{
    private ComposePane _activePane;
    private MelodySource _melodySource;
    private string _prompt = "";
    private double _variety = 0.5;
    private int _variations = 1;
    private MelodyApproach _approach;
    private ChordRhythmStyle _chordRhythmStyle;
    private string? _genreOverride;
    private string? _moodOverride;
    private double _continuationLengthBeats = 8;
    private IReadOnlyList<Pattern>? _lastVariations;
    private int _selectedVariation;
    private bool _lockSeed;
    private int? _lockedSeed;

    public ComposePane ActivePane { get => _activePane; set => Set(ref _activePane, value); }
    public MelodySource MelodySource { get => _melodySource; set => Set(ref _melodySource, value); }
    public string Prompt { get => _prompt; set => Set(ref _prompt, value ?? ""); }

    /// <summary>0 (predictable) to 1 (adventurous).</summary>
    public double Variety { get => _variety; set => Set(ref _variety, Math.Clamp(value, 0, 1)); }

    /// <summary>How many versions one prompt asks for, 1 to 4.</summary>
    public int Variations { get => _variations; set => Set(ref _variations, Math.Clamp(value, 1, 4)); }

    public MelodyApproach Approach { get => _approach; set => Set(ref _approach, value); }
    public ChordRhythmStyle ChordRhythmStyle { get => _chordRhythmStyle; set => Set(ref _chordRhythmStyle, value); }

    /// <summary>Genre and mood sent with a prompt instead of the project's; null uses the project's.</summary>
    public string? GenreOverride { get => _genreOverride; set => Set(ref _genreOverride, value); }
    public string? MoodOverride { get => _moodOverride; set => Set(ref _moodOverride, value); }

    /// <summary>How far a Resume continuation reaches past the last note, in beats.</summary>
    public double ContinuationLengthBeats { get => _continuationLengthBeats; set => Set(ref _continuationLengthBeats, value); }

    public IReadOnlyList<Pattern>? LastVariations { get => _lastVariations; set => Set(ref _lastVariations, value); }
    public int SelectedVariation { get => _selectedVariation; set => Set(ref _selectedVariation, value); }

    /// <summary>"Lock on": later generations reuse <see cref="LockedSeed"/>; turning it off forgets the seed.</summary>
    public bool LockSeed
    {
        get => _lockSeed;
        set
        {
            if (Set(ref _lockSeed, value) && !value) LockedSeed = null;
        }
    }

    public int? LockedSeed { get => _lockedSeed; set => Set(ref _lockedSeed, value); }
}
