/*
 * Holds the Session Composer's shared state, which the window creates once and hands to the setup
 * and play panels, the QWERTY input, the recording service and the metronome. Scalar values are
 * written through ViewModelBase's Set, while the note lists are replaced by assigning a whole new
 * list. Receive ties the BPM and key name to bus messages, so after the window seeds them they
 * follow later changes from elsewhere in the program.
 */
using Tortarix.Core;
using Tortarix.Generative;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.SessionComposer.Pedals;

namespace Tortarix.UI.SessionComposer;

/// <summary>
/// Central state model for the Session Composer window. Bound by every panel
/// (setup, play, chrome bar) so any change reaches the UI without manual routing.
/// </summary>
internal sealed class SessionComposerViewModel : ViewModelBase, IMessageReceiver
{
    private SessionPhase _phase;
    private bool _isFullscreen;
    private bool _isMetronomeEnabled = true;
    private bool _isPlaying;
    /// <summary>
    /// Starting base note for the QWERTY layout. The window overwrites it when a session starts,
    /// and QwertyPianoInput reads it on every key press, with Z/X or F6/F7 moving it by 12 within
    /// 24..96.
    /// </summary>
    private int _qwertyBaseMidi = 60;
    private int _loopBars;
    private MelodyApproach _generatorType;
    private float _ghostTrackVolume = 0.5f;
    private bool _suggestionEnabled = true;
    private PedalMode _pedalMode;
    private double _loopProgress;
    /// <summary>
    /// Both names start empty until the window or a bus message fills them.
    /// </summary>
    private string _currentChordName = "";
    private string _keyName = "";
    private double _bpm;
    private int _takeCount;

    public SessionPhase Phase { get => _phase; set => Set(ref _phase, value); }
    public bool IsFullscreen { get => _isFullscreen; set => Set(ref _isFullscreen, value); }
    public bool IsMetronomeEnabled { get => _isMetronomeEnabled; set => Set(ref _isMetronomeEnabled, value); }
    public bool IsPlaying { get => _isPlaying; set => Set(ref _isPlaying, value); }
    public int QwertyBaseMidi { get => _qwertyBaseMidi; set => Set(ref _qwertyBaseMidi, value); }
    public int LoopBars { get => _loopBars; set => Set(ref _loopBars, value); }
    public MelodyApproach GeneratorType { get => _generatorType; set => Set(ref _generatorType, value); }
    public float GhostTrackVolume { get => _ghostTrackVolume; set => Set(ref _ghostTrackVolume, value); }
    public bool SuggestionEnabled { get => _suggestionEnabled; set => Set(ref _suggestionEnabled, value); }
    public PedalMode PedalMode { get => _pedalMode; set => Set(ref _pedalMode, value); }
    public double LoopProgress { get => _loopProgress; set => Set(ref _loopProgress, value); }
    public string CurrentChordName { get => _currentChordName; set => Set(ref _currentChordName, value); }
    public string KeyName { get => _keyName; set => Set(ref _keyName, value); }

    /// <summary>Note collections are plain properties without change notification.</summary>
    public IReadOnlyList<NoteEvent> GhostNotes { get; set; } = Array.Empty<NoteEvent>();

    public IReadOnlyList<NoteEvent> SuggestionNotes { get; set; } = Array.Empty<NoteEvent>();
    public IReadOnlyList<NoteEvent> PlayedNotes { get; set; } = Array.Empty<NoteEvent>();
    /// <summary>
    /// Notes still held during recording, each with its start tick and velocity, kept apart from
    /// the finished PlayedNotes.
    /// </summary>
    public IReadOnlyList<InProgressNote> InProgressNotes { get; set; } = Array.Empty<InProgressNote>();

    public double Bpm { get => _bpm; set => Set(ref _bpm, value); }
    public int TakeCount { get => _takeCount; set => Set(ref _takeCount, value); }

    /// <summary>
    /// Each subscription assigns through the property setter. KeyName stores the key's ToString
    /// text, the same form the window uses for its initial value.
    /// </summary>
    public void Receive(IMessageBus bus)
    {
        bus.Subscribe<BpmChangedMessage>(msg => Bpm = msg.Bpm);
        bus.Subscribe<MusicalKeyChangedMessage>(msg => KeyName = msg.Key.ToString());
    }
}
