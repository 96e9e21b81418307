using Tortarix.Generative;
using Tortarix.Genre.Model;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Instruments.Shared;
using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Harmony.Melody;

/// <summary>
/// "Pick a style" melody flavours: a line in the chosen <see cref="MelodyApproach"/> over the open
/// section's chords, in the editor's key and on-screen range, written through the editor so it
/// can be undone. Locked notes come back unchanged and the new line keeps out of their spans.
/// </summary>
internal sealed class MelodyGenerationService
{
    private readonly ProjectService _projects;
    private readonly HarmonicChordStripService _chordStrip;

    public MelodyGenerationService(ProjectService projects, HarmonicChordStripService chordStrip)
    {
        _projects = projects;
        _chordStrip = chordStrip;
    }

    /// <summary>Replaces the notes of <paramref name="editor"/> from <paramref name="fromTick"/> with a line up to <paramref name="toTick"/>.</summary>
    public void GenerateFromChords(IMelodicEditor editor, MelodyApproach approach, long fromTick, long toTick)
    {
        var pattern = editor.Pattern;
        long length = toTick - fromTick;
        if (pattern is null || length <= 0) return;

        // The generator works from tick 0, so chords and locked notes move to the span's start.
        var chords = _chordStrip.SectionProgression
            .Where(s => s.EndTick > fromTick && s.StartTick < toTick)
            .Select(s => s with { StartTick = s.StartTick - fromTick })
            .ToList();
        var locked = pattern.LockedNotes()
            .Select(l => l.Note)
            .Where(n => n.StartTick >= fromTick && n.StartTick < toTick)
            .Select(n => n with { StartTick = n.StartTick - fromTick })
            .ToList();
        var (low, high) = editor.GenerationMidiRange;

        var notes = MelodyPipeline.Using(approach)
            .WithGenre(_projects.Project.Genre ?? GenreProfile.Neutral)
            .InKey(editor.CurrentKey)
            .Range(low, high)
            .Length(length)
            .WithChords(chords)
            .WithLockedNotes(locked)
            .Generate(Random.Shared);

        editor.ReplaceNotesFrom(fromTick, notes);
    }
}
