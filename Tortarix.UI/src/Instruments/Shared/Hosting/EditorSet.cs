using Tortarix.Audio;
using Tortarix.Audio.Effects;
using Tortarix.Audio.Kiwipulse;
using Tortarix.Audio.Midi;
using Tortarix.Catalog.Patterns;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Midi;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Arrangement;
using Tortarix.UI.Harmony.Background;
using Tortarix.UI.Harmony.Grading;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Instruments.AudioClip;
using Tortarix.UI.Instruments.Contour;
using Tortarix.UI.Instruments.Drums;
using Tortarix.UI.Instruments.Drums.Kiwipulse;
using Tortarix.UI.Instruments.Generated;
using Tortarix.UI.Instruments.Guitar;
using Tortarix.UI.Instruments.Piano;
using Tortarix.UI.Instruments.Piano.Tools;
using Tortarix.UI.Instruments.Shared.ComposeTools;
using Tortarix.UI.Instruments.Strings;
using Tortarix.UI.Instruments.Wind;
using Tortarix.UI.Instruments.Wind.Tools;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// The per-instrument editors the host switches between, with the panels they share (theory
/// column, recording controls, contour pane), and the compose panes of the melodic editors over
/// the melody, background and grading services.
/// </summary>
internal sealed class EditorSet
{
    /// <summary>
    /// These fields serve only BuildComposePanes; the editors receive their services when they are
    /// built.
    /// </summary>
    private readonly ProjectService _projects;
    private readonly CompositionService _composition;
    private readonly PatternStore _patternStore;
    private readonly PatternGeneratorService _patternGeneration;
    private readonly EditorServices _services;
    private readonly MelodyGenerationService _melodyGeneration;
    private readonly BackgroundGenerationService _backgroundGeneration;
    private readonly MelodyGradingService _melodyGrading;

    public EditorSet(
        ProjectService projectService,
        CompositionService compositionService,
        AudioService audio,
        IInstrumentLibrary instrumentLibrary,
        IInstrumentCapabilities instrumentCapabilities,
        PatternStore patternStore,
        TransportService transport,
        AudioEffectService audioEffectService,
        PatternGeneratorService generatorService,
        EditorServices editorServices,
        IMessageBus bus,
        RecordingService recordingService,
        MidiInputService midiInputService,
        DrumPieceService drumPieces,
        SongArrangementService arrangementService,
        IKiwipulseHost kiwipulse,
        KiwipulseKitSync kiwipulseKitSync)
    {
        _projects = projectService;
        _composition = compositionService;
        _patternStore = patternStore;
        _patternGeneration = generatorService;
        _services = editorServices;
        // All editors share one MIDI output and one instrument loader.
        IMidiOutput midi = audio.MidiOutput;
        IInstrumentLoader loader = audio.InstrumentLoader;

        // Every editor is built once, here, and the host switches between these same instances.
        PianoEditor = new PianoEditor(projectService, compositionService, midi, transport, patternStore,
            instrumentLibrary, instrumentCapabilities, loader, editorServices);
        AudioClipEditor = new AudioClipEditor(bus, transport, audio.Sequencer.ClipOutput!, projectService, compositionService);
        GuitarEditorV2 = new GuitarEditorV2(projectService, compositionService, patternStore, audioEffectService,
            transport, midi, instrumentCapabilities, editorServices.ChordStrip, instrumentLibrary, loader);
        DrumPatternPicker = new DrumPatternPicker(compositionService, projectService, patternStore, transport, midi,
            instrumentLibrary, loader, instrumentCapabilities, drumPieces, kiwipulse, kiwipulseKitSync);
        StringsEditor = new StringsEditor(projectService, compositionService, transport, midi, patternStore,
            instrumentLibrary, instrumentCapabilities, loader, editorServices);
        WindEditor = new WindEditor(projectService, compositionService, transport, midi, patternStore,
            instrumentLibrary, instrumentCapabilities, loader, editorServices);
        GeneratedTrackEditor = new GeneratedTrackEditor(projectService, compositionService, transport, instrumentLibrary, loader);
        TheoryPanel = new TheoryPanel(editorServices, compositionService);
        RecordingToolbar = new RecordingToolbar(recordingService, midiInputService, bus);
        // The contour generation service lives only inside the contour panel; this class keeps no
        // reference to it.
        ContourPanel = new ContourEditorPanel(new ContourGenerationService(compositionService, editorServices.Genre, editorServices.ChordStrip));

        // All compose panes share these three services. Built over the same chord strip,
        // generation and grading see the same chords.
        _melodyGeneration = new MelodyGenerationService(projectService, editorServices.ChordStrip);
        _backgroundGeneration = new BackgroundGenerationService(compositionService, projectService, editorServices.ChordStrip);
        _melodyGrading = new MelodyGradingService(editorServices.ChordStrip);
    }

    public PianoEditor PianoEditor { get; }
    public AudioClipEditor AudioClipEditor { get; }
    public GuitarEditorV2 GuitarEditorV2 { get; }
    public DrumPatternPicker DrumPatternPicker { get; }
    public StringsEditor StringsEditor { get; }
    public WindEditor WindEditor { get; }
    public GeneratedTrackEditor GeneratedTrackEditor { get; }
    public TheoryPanel TheoryPanel { get; }
    public RecordingToolbar RecordingToolbar { get; }
    public ContourEditorPanel ContourPanel { get; }

    /// <summary>
    /// The wind editor's panes for the wind editor, the piano roll's otherwise. The generator
    /// panel takes no null, so every other editor gets the piano roll's panes; the host hides the
    /// generator panel for every editor but the piano roll and the wind editor, so those panes
    /// never write into the piano roll from another editor.
    /// </summary>
    public IComposePanes BuildComposePanes(IMelodicEditor? editor, GeneratorPanel panel) => editor is WindEditor wind
        ? new WindComposePanes(wind, _melodyGeneration, _patternGeneration, _composition, _melodyGrading, _services.ChordStrip, panel)
        : new PianoComposePanes(PianoEditor, _melodyGeneration, _backgroundGeneration, _patternGeneration, _patternStore,
            _projects, _composition, _services.Genre, _melodyGrading, _services.ChordStrip, panel);
}
