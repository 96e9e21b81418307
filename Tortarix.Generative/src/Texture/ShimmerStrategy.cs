using Tortarix.Generative.Background;
using Tortarix.Generative.Generated;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

namespace Tortarix.Generative.Texture;

/// <summary>
/// A high, glittering texture with one note per cluster of the master. Each note is a tone of the harmony
/// sounding at that moment, placed in a window above the source's highest note, and played at a softened
/// version of the cluster's velocity.
/// </summary>
public sealed class ShimmerStrategy : ITextureStrategy
{
    /// <summary>The factor applied to a cluster's velocity to get the glitter's velocity.</summary>
    private const float VelocityScale = 0.45f;

    public IReadOnlyList<NoteEvent> Build(GeneratedTrackContext context)
    {
        var onsets = OnsetBond.Onsets(context.MasterNotes, context.LengthTicks);
        if (onsets.Count == 0)
        {
            return Array.Empty<NoteEvent>();
        }

        var occupancy = new RegisterOccupancy(context.Layers, context.LengthTicks);
        // Taken over all master notes, including those outside the length, so the window clears
        // the whole source.
        var sourceHigh = context.MasterNotes.Max(n => n.MidiNote);

        var window = TextureTarget.Above(sourceHigh, occupancy, context.LowMidi, context.HighMidi);
        if (window is null)
        {
            return Array.Empty<NoteEvent>();
        }

        // Each note is the harmony's colour at its cluster, placed in the window. Notes that do not land
        // above the source's highest note are skipped.
        var notes = new List<NoteEvent>(onsets.Count);
        for (var i = 0; i < onsets.Count; i++)
        {
            var onset = onsets[i];
            // The cluster's index, not its tick, drives the colour cycle, so repeated chords still
            // step through their tones.
            var colour = TextureHarmony.ColourAt(context, onset.StartTick, i);
            if (colour is null)
            {
                continue;
            }

            var midi = RegisterBands.PlacePitchClass(colour.Value, window.TargetMidi, window.LowMidi, window.HighMidi);
            // Placement can wrap a pitch class below the source when the window sits low in the
            // allowed range. Such notes would clash with the lead, so they are dropped rather than
            // moved.
            if (midi <= sourceHigh)
            {
                continue;
            }

            // The floor keeps quiet clusters audible. For example, a velocity of 0.8 gives 0.36,
            // and 0.05 gives 0.0225, which is raised to 0.05.
            var level = Math.Clamp(onset.Velocity * VelocityScale, 0.05f, 1f);
            notes.Add(new NoteEvent(Note.FromMidi(midi), onset.StartTick, onset.DurationTicks, level));
        }

        notes.Sort();
        return notes;
    }
}
