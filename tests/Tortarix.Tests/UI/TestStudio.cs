using Tortarix.Audio;
using Tortarix.Core;
using Tortarix.Genre.Model;
using Tortarix.Projects;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;

// The native host stand-in is one per process, and the studio's tests use it from every class:
// they take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tortarix.Tests.UI;

/// <summary>
/// The studio's session services as the app joins them, on the native host stand-in, with a
/// project of three 4-bar sections (Intro, Verse, Chorus) in C major with a C–F–G–C progression.
/// Build it on the UI thread (<see cref="UiSession.Run(System.Action)"/>).
/// </summary>
internal sealed class TestStudio : IDisposable
{
    public MessageBus Bus { get; } = new();
    public AudioService Audio { get; } = new();
    public ProjectService Projects { get; }
    public CompositionService Composition { get; }
    public TransportService Transport { get; }

    public TestStudio(params (string Name, TrackType Type)[] tracks)
    {
        Projects = new ProjectService(Audio.Sequencer, Bus);
        Composition = new CompositionService(Projects, Audio.Sequencer, new GhostNoteService(), Bus);
        Transport = new TransportService(Composition, Projects, Audio, Bus);
        Projects.LoadProject(new Project { Name = "Test", Bpm = 120 });
        foreach (var (name, role) in new[] { ("Intro", SectionRole.Intro), ("Verse", SectionRole.Verse), ("Chorus", SectionRole.Chorus) })
            Projects.AddSection(name, role, 4);
        long bar = Tortarix.Sequencer.SequencerClock.TicksPerBar;
        var roots = new[] { PitchClass.C, PitchClass.F, PitchClass.G, PitchClass.C };
        for (int i = 0; i < 12; i++)
            Project.Chords.Slots.Add(new HarmonicSlot(Chord.Major(roots[i % 4]), i * bar, bar));
        foreach (var (name, type) in tracks)
            Projects.AddTrack(name, type);
        // Reload so every view and the session start from the first track and section.
        Projects.LoadProject(Project);
    }

    public Project Project => Projects.Project;

    public void Dispose()
    {
        Transport.Stop();
        Audio.Dispose();
    }
}
