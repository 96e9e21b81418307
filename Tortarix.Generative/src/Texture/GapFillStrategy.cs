namespace Tortarix.Generative.Texture;

using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Background;
using Tortarix.Generative.Generated;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;

/// <summary>
/// Fills silent sixteenth steps with short notes in the free register above the master part.
/// </summary>
public sealed class GapFillStrategy : ITextureStrategy
{
    private const int StepsPerBar = 16;
    private static readonly long FillLength = 120;
    private const float VelocityScale = 0.55f;

    /// <summary>
    /// Walks every sixteenth cell of the phrase and places a short colour tone on every second cell
    /// that is free in both fields.
    /// </summary>
    public IReadOnlyList<NoteEvent> Build(GeneratedTrackContext context)
    {
        if (context.MasterNotes.Count == 0 || context.LengthTicks <= 0)
        {
            return [];
        }

        OnsetField ownField = new(context.MasterNotes, context.LengthTicks);
        // This field covers direction, movement, background and percussion onsets, so fills avoid
        // those layers' onsets too.
        OnsetField bondField = new(MixNotes(context), context.LengthTicks);

        // Register already used by the other layers.
        RegisterOccupancy occupancy = new(context.Layers, context.LengthTicks);

        // Fill only with a clear window above the master. Otherwise there is nothing to fill in.
        int masterAbove = context.MasterNotes.Max(n => n.MidiNote);

        TextureWindow? window
            = TextureTarget.Above(masterAbove, occupancy, context.LowMidi, context.HighMidi);
        if (window == null)
        {
            return [];
        }

        List<NoteEvent> notes = new();
        // One bar split into sixteen cells; a trailing partial cell is ignored by the integer
        // division.
        long cell = SequencerClock.TicksPerBar / StepsPerBar;
        int cells = (int)(context.LengthTicks / cell);
        int fillCount = 0;
        int colour = 0;

        for (int i = 0; i < cells; i++)
        {
            // Busy checks use the step within the bar, so a step busy in any bar counts as busy in
            // every bar.
            int step = i % StepsPerBar;

            // Skip steps where the master or another layer already has an onset.
            if (ownField.IsBusyAt(step) || bondField.IsBusyAt(step))
            {
                continue;
            }

            // Fill only every other free step, not all of them.
            bool even = fillCount++ % 2 == 0;
            if (!even)
            {
                continue;
            }

            long start = i * cell;
            PitchClass? pitchClass = TextureHarmony.ColourAt(context, start, colour++);
            if (pitchClass == null)
            {
                continue;
            }

            int midi = RegisterBands.PlacePitchClass(
                pitchClass.Value,
                window.TargetMidi,
                window.LowMidi,
                window.HighMidi);

            // This trims a fill so it never runs past the phrase end.
            long length = Math.Min(FillLength, context.LengthTicks - start);
            if (length <= 0)
            {
                continue;
            }

            notes.Add(new NoteEvent(
                Note.FromMidi(midi),
                start,
                length,
                Math.Clamp(VelocityScale, 0.05f, 1.0f)));
        }

        notes.Sort();
        return notes;
    }

    /// <summary>
    /// These notes are used only for onset timing, so their pitches do not matter here.
    /// </summary>
    private static IReadOnlyList<NoteEvent> MixNotes(GeneratedTrackContext context)
    {
        List<NoteEvent> all = new();
        all.AddRange(context.Layers.DirectionNotes);
        all.AddRange(context.Layers.MovementNotes);
        all.AddRange(context.Layers.BackgroundNotes);
        all.AddRange(context.Layers.PercussionOnsets);
        return all;
    }
}
