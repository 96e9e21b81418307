namespace Tortarix.Generative.Texture;

using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Background;
using Tortarix.Generative.Generated;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

/// <summary>
/// A low root that follows the master part and changes with each chord.
/// Sits in the free register below the master's lowest note.
/// Does not appear if there is no space, and does nothing without master notes.
/// </summary>
public sealed class BedStrategy : ITextureStrategy
{
    private const float VelocityScale = 0.5f;
    /// <summary>
    /// Yields one low root note per onset span, which follows both the master notes and the chord
    /// changes.
    /// </summary>
    public IReadOnlyList<NoteEvent> Build(GeneratedTrackContext context)
    {
        if (context.MasterNotes.Count == 0 || context.LengthTicks <= 0)
        {
            return [];
        }

        IReadOnlyList<SourceOnset> sources
            = OnsetBond.Spans(context.MasterNotes, context.Chords, context.LengthTicks);
        if (sources.Count == 0)
        {
            return [];
        }

        RegisterOccupancy occupancy = new(context.Layers, context.LengthTicks);
        int masterBelow = context.MasterNotes.Min(n => n.MidiNote);

        // If there is no free space below the master, no bed will be composed.
        TextureWindow? window
            = TextureTarget.Below(masterBelow, occupancy, context.LowMidi, context.HighMidi);
        if (window == null)
        {
            return [];
        }

        List<NoteEvent> notes = new(sources.Count);
        foreach (SourceOnset source in sources)
        {
            // A span with no root at its start produces no note.
            PitchClass? pitchClass = TextureHarmony.RootAt(context, source.StartTick);
            if (pitchClass == null)
            {
                continue;
            }

            int midi = RegisterBands.PlacePitchClass(
                pitchClass.Value,
                window.TargetMidi,
                window.LowMidi,
                window.HighMidi);

            // Keep it below the master; a note that does not fit there is dropped.
            if (midi >= masterBelow)
            {
                continue;
            }

            // Velocity is half the source, clamped to 0.05..1; for example, 0.8 becomes 0.4 and
            // 0.06 becomes 0.05.
            float velocity = Math.Clamp(source.Velocity * 0.5f, 0.05f, 1.0f);
            notes.Add(new NoteEvent(
                Note.FromMidi(midi),
                source.StartTick,
                source.DurationTicks,
                velocity));
        }

        // Notes are sorted before returning so callers get them in order.
        notes.Sort();
        return notes;
    }
}
