namespace Tortarix.Generative.Texture;

using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Background;
using Tortarix.Generative.Generated;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

/// <summary>
/// A sparse high sustain that answers each phrase of the master part.
/// Sits in the free register above the master's highest note. Does not appear if there is no space, and does nothing without master notes.
/// </summary>
public sealed class AmbienceStrategy : ITextureStrategy
{
    // Silence between master notes that separates phrases (ticks).
    private static readonly long PhraseGap = 960;
    private const float VelocityScale = 0.3f;
    /// <summary>
    /// Yields at most one note per master phrase, each placed in the free window above the master's
    /// top note.
    /// </summary>
    public IReadOnlyList<NoteEvent> Build(GeneratedTrackContext context)
    {
        if (context.MasterNotes.Count == 0 || context.LengthTicks <= 0)
        {
            return [];
        }

        IReadOnlyList<SourceOnset> sources
            = OnsetBond.Phrases(context.MasterNotes, context.LengthTicks, PhraseGap);
        if (sources.Count == 0)
        {
            return [];
        }

        RegisterOccupancy occupancy = new(context.Layers, context.LengthTicks);
        int masterAbove = context.MasterNotes.Max(n => n.MidiNote);

        TextureWindow? window
            = TextureTarget.Above(masterAbove, occupancy, context.LowMidi, context.HighMidi);
        if (window == null)
        {
            return [];
        }

        List<NoteEvent> notes = new(sources.Count);
        for (int i = 0; i < sources.Count; i++)
        {
            SourceOnset source = sources[i];
            // The phrase index i goes along so successive phrases can draw different colour tones.
            PitchClass? pitchClass = TextureHarmony.ColourAt(context, source.StartTick, i);
            if (pitchClass == null)
            {
                continue;
            }

            int midi = RegisterBands.PlacePitchClass(
                pitchClass.Value,
                window.TargetMidi,
                window.LowMidi,
                window.HighMidi);

            // Placement may not land above the master's highest note, so notes that do not clear
            // it are dropped.
            if (midi <= masterAbove)
            {
                continue;
            }

            // Velocity is 30% of the source, clamped to 0.05..1; for example, 0.8 becomes 0.24 and
            // 0.1 becomes 0.05.
            float velocity = Math.Clamp(source.Velocity * VelocityScale, 0.05f, 1.0f);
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
