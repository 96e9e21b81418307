using Tortarix.Generative.Contour;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Instruments.Contour;
using Xunit;

using Tortarix.Tests.UI.Hosting;

namespace Tortarix.Tests.UI.Harmony;

/// <summary>
/// Tests in one xUnit collection never run in parallel with each other.
/// </summary>
[Collection("Native host")]
public class ContourTests
{
    [Fact]
    public Task ARisingContourLaysChordsClimbingTheScaleAndCancelTakesThemBack() => UiSession.Run(() =>
    {
        using var bench = new HostBench(("Keys", TrackType.Melodic));
        var studio = bench.Studio;
        var editor = bench.CreateHost(new Tortarix.Audio.Effects.AudioEffectService(studio.Audio.Host)).PianoEditor;
        studio.Composition.OpenEditor(studio.Project.Structure.Sections[1], studio.Project.Tracks[0]);
        var pattern = (Pattern)studio.Composition.CurrentData!;
        var canvas = new ContourCanvasViewModel();
        canvas.LoadPreset(ContourPreset.Rising);
        var service = new ContourGenerationService(studio.Composition, bench.Genre, bench.Services.ChordStrip);

        // The "rise" label is what Cancel later takes to remove exactly these notes.
        var notes = service.Generate(canvas.BuildContour(), ContourMode.Chords, editor, 48, 84, "rise");

        // One diatonic triad a beat over the whole verse, from ii (the contour starts at a fifth of
        // its height) up to vii°.
        var beats = notes.GroupBy(n => n.StartTick).OrderBy(g => g.Key).ToList();
        // Notes sharing a start tick form one chord, so the group count is the number of beats.
        Assert.Equal(pattern.LengthTicks / SequencerClock.TicksPerBeat, beats.Count);
        Assert.Equal(Chord.Minor(PitchClass.D).PitchClasses().Order(), beats[0].Select(n => n.Note.Pitch).Order());
        Assert.Equal(Chord.Diminished(PitchClass.B).PitchClasses().Order(), beats[^1].Select(n => n.Note.Pitch).Order());
        // Every generated note went into the pattern, and the pattern held nothing else.
        Assert.Equal(notes.Count, pattern.Events.Count);

        service.Cancel(editor, "rise");
        // The pattern started empty, so removing the labelled notes empties it.
        Assert.Empty(pattern.Events);
    });
}
