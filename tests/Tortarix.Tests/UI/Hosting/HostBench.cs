using Avalonia.Controls;
using Microsoft.Extensions.Options;
using Tortarix.Audio.Effects;
using Tortarix.Audio.KiwiSynth;
using Tortarix.Audio.Midi;
using Tortarix.Audio.Vst3;
using Tortarix.Audio.Voice;
using Tortarix.Catalog;
using Tortarix.Catalog.Instruments;
using Tortarix.Catalog.MidiGeneration;
using Tortarix.Catalog.Patterns;
using Tortarix.Genre;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Arrangement;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Harmony.Melody;
using Tortarix.UI.Harmony.Style;
using Tortarix.UI.Instruments.Drums;
using Tortarix.UI.Instruments.Drums.Kiwipulse;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Playback.Engine;

namespace Tortarix.Tests.UI.Hosting;

/// <summary>
/// The session services the editors read, joined as the app's container joins them, on a
/// <see cref="TestStudio"/>; <see cref="CreateHost"/> builds the editor host over them and shows it.
/// </summary>
internal sealed class HostBench : IDisposable
{
    /// <summary>
    /// No tracks is allowed, for tests that load a project afterwards.
    /// </summary>
    public HostBench(params (string Name, TrackType Type)[] tracks)
    {
        Studio = new TestStudio(tracks);
        var options = Options.Create(new CatalogOptions { PatternsPath = Path.Combine(Path.GetTempPath(), "tortarix-no-patterns") });
        Patterns = new PatternStore(options);
        Library = new InstrumentLibrary(options, Studio.Audio.KiwiSynthManager);
        // One strip instance feeds both the recommendations and ChordStrip, so both see the same
        // progression.
        var strip = new HarmonicChordStripService(Studio.Bus, Studio.Projects);
        Genre = new GenreService(new GenreProfileLibrary(), Studio.Projects, Studio.Bus);
        Services = new EditorServices
        {
            Recommendations = new RecommendationService(Studio.Bus, Studio.Composition, strip),
            Genre = Genre,
            ChordStrip = strip,
            ChordPreview = new ChordPreviewService(Studio.Audio, Studio.Composition, Studio.Bus),
            GeneratedMidiRouting = new GeneratedMidiRoutingService(Studio.Composition, new SectionDataService(), Studio.Projects,
                Studio.Audio.KiwiSynthManager, (IGeneratedMidiSource)Studio.Audio.Host, Studio.Audio.MidiOutput, Studio.Bus),
            NoteEffects = new NoteEffectService(),
        };
    }

    public TestStudio Studio { get; }
    public PatternStore Patterns { get; }
    public InstrumentLibrary Library { get; }
    public GenreService Genre { get; }
    public EditorServices Services { get; }
    /// <summary>
    /// A plain cast; it throws InvalidCastException if the MIDI output does not implement
    /// IInstrumentCapabilities.
    /// </summary>
    public IInstrumentCapabilities Capabilities => (IInstrumentCapabilities)Studio.Audio.MidiOutput;
    public Window? Window { get; private set; }

    /// <summary>The editor host as the main window composes it (editors subscribed after it), shown in a window.</summary>
    public EditorHost CreateHost(AudioEffectService effects)
    {
        var audio = Studio.Audio;
        var midi = new CatalogMidiGenerationService(new HttpClient(), Options.Create(new CatalogOptions()));
        var importer = new MidiPatternImporter();
        // Capabilities and Library are the bench's own, matching what the editors receive.
        var generator = new PatternGeneratorService(midi, new AiPatternService(midi, importer), importer, new PatternMidiExporter(),
            Studio.Composition, Studio.Projects, Capabilities, Library);
        var midiInput = new MidiInputService(audio.Host);
        var host = new EditorHost(Studio.Projects, Studio.Composition, audio, Library, Capabilities, Patterns, Studio.Transport,
            effects, generator, Genre, Services, Studio.Bus,
            new RecordingService(Studio.Composition, Studio.Transport, midiInput, audio.MidiOutput, Studio.Bus), midiInput,
            new DrumPieceService(Studio.Projects), new SongArrangementService(Studio.Composition, Genre, Studio.Projects),
            new VoiceTrackService(new VoiceEngineFactory()), new NativeAudioCapture(audio), audio.Kiwipulse, new KiwipulseKitSync());
        // Subscribing after construction gives the host's order: the host first, then its editors.
        host.SubscribeAll(Studio.Bus);
        // A fixed-size shown window gives the editors real bounds for hit tests.
        Window = new Window { Width = 1400, Height = 900, Content = host };
        Window.Show();
        return host;
    }

    /// <summary>
    /// Only the window from the last CreateHost is closed; a second call replaces the reference.
    /// </summary>
    public void Dispose()
    {
        // Closing the window first detaches the host while the studio's services it uses still
        // exist.
        Window?.Close();
        Studio.Dispose();
    }
}
