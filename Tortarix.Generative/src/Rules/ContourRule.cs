using System;

namespace Tortarix.Generative.Rules;

/// <summary>
/// Scores notes based on the overall melodic contour specified in the state.
/// Encourages movements in the desired direction (ascending, descending, arch, wave, flat).
/// </summary>
public sealed class ContourRule : IMelodyRule
{
    /// <summary>
    /// Returns 0 when there is no previous note, an empty span, no contour, or an unknown contour
    /// name, so the rule only steers when all are given.
    /// </summary>
    public string Name => "Contour";

    public float Score(NoteCandidate candidate, MelodyState state)
    {
        // Need a previous note to evaluate contour.
        if (state.PreviousNote is null || state.LengthTicks <= 0)
        {
            return 0f;
        }

        string? contour = state.Contour;
        if (contour is null)
        {
            return 0f;
        }

        // Calculate our relative progress through the span (0..1)
        float position = (float)state.CurrentTick / state.LengthTicks;

        // Interval between candidate and previous note.
        int interval = candidate.Note.MidiNote - state.PreviousNote.Value.MidiNote;

        // Contour names are matched exactly and case-sensitively. For "arch" over 960 ticks, tick
        // 480 gives position 0.5 and the rule switches from rising to falling.
        return contour switch
        {
            "ascending" => ScoreDirection(interval, ascending: true),
            "descending" => ScoreDirection(interval, ascending: false),
            "arch" => position < 0.5f ? ScoreDirection(interval, ascending: true) : ScoreDirection(interval, ascending: false),
            "wave" => Wave(position, interval),
            "flat" => Math.Abs(interval) <= 2 ? +0.3f : -0.3f,
            _ => 0f
        };
    }

    /// <summary>
    /// A step in the wanted direction scores 0.5, a repeated note 0, and a step the wrong way only
    /// -0.2, so the rule nudges rather than forbids.
    /// </summary>
    private static float ScoreDirection(int interval, bool ascending)
        => ascending
            ? (interval > 0 ? +0.5f : interval == 0 ? 0f : -0.2f)
            : (interval < 0 ? +0.5f : interval == 0 ? 0f : -0.2f);

    /// <summary>
    /// Over a 960-tick span, ticks 1 to 479 favour rising and 480 to 959 falling; at position 0 and
    /// 0.5 the sine is not above zero, so those points favour falling.
    /// </summary>
    private static float Wave(float position, int interval)
    {
        // One sine cycle across the span: rising while the sine is positive, falling otherwise.
        bool upPhase = MathF.Sin(position * MathF.PI * 2f) > 0f;
        return ScoreDirection(interval, upPhase);
    }
}
