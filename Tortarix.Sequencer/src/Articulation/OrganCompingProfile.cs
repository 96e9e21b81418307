using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Sequencer.Articulation;

/// <summary>
/// Applies an <see cref="OrganCompingPattern"/> to a flat list of notes,
/// turning a melody or chord track into a structured accompaniment grid.
/// Each note is matched to the step at its grid position: Pass steps drop the note,
/// all other steps keep it with its velocity scaled by the step velocity,
/// and Tremolo steps soften it further.
///
/// The optional <see cref="OrganCompingExpression"/> modulates velocities across
/// the section.
/// </summary>
public sealed class OrganCompingProfile : IArticulationProfile
{
    private const int TicksPerBeat = 480;
    private const int BeatsPerBar = 4;
    private const int TicksPerBar = TicksPerBeat * BeatsPerBar;

    private readonly OrganCompingPattern _pattern;

    public OrganCompingProfile(OrganCompingPattern pattern) => _pattern = pattern;

    public IReadOnlyList<MidiEvent> Apply(IReadOnlyList<NoteEvent> notes)
    {
        if (notes.Count == 0 || _pattern.Steps.IsEmpty) return [];

        int stepsPerBar = _pattern.StepsPerBar > 0 ? _pattern.StepsPerBar : 16;
        // Integer division: with 1920 ticks per bar, 16 steps give 120 ticks each. A step count
        // that does not divide 1920 evenly leaves the grid drifting from the bar lines.
        int ticksPerStep = TicksPerBar / stepsPerBar;
        int cellLength = _pattern.Steps.Length;

        long firstTick = notes.Min(n => n.StartTick);
        int count = notes.Count;

        var output = new List<MidiEvent>(count);

        for (int i = 0; i < count; i++)
        {
            var note = notes[i];

            // The grid is anchored at the earliest note, not at bar 0. A pattern shorter or longer
            // than StepsPerBar still cycles by its own length.
            int stepIndex = (int)((note.StartTick - firstTick) / ticksPerStep) % cellLength;
            var step = _pattern.Steps[stepIndex];

            if (step.Action == OrganStepAction.Rest) continue;

            float velocity = note.Velocity * (float)step.Velocity;

            if (_pattern.Expression is { } expr)
            {
                // The curve position follows list order, not time. A single note sits at the start
                // of the curve.
                double t = count > 1 ? (double)i / (count - 1) : 0.0;
                double shape = ApplyCurve(t, expr.Curve);
                double lo = DynamicToMultiplier(expr.Start ?? DynamicLevel.MF);
                double hi = DynamicToMultiplier(expr.End ?? DynamicLevel.MF);
                // For example, going from pp to FF with a Swell curve, halfway gives a shape of
                // 0.75, which is 0.40 + 0.60 × 0.75 = 0.85.
                velocity *= (float)(lo + (hi - lo) * shape);
            }

            if (step.Action == OrganStepAction.Tremolo)
                velocity *= 0.6f;

            output.Add(new MidiEvent.Note(
                note.StartTick,
                note.MidiNote,
                Math.Clamp(velocity, 0f, 1f),
                note.DurationTicks,
                note.Articulation.GetValueOrDefault()));
        }

        // Sorting by tick is needed because the input order (used for the expression curve) need
        // not be time order.
        output.Sort((a, b) => a.Tick.CompareTo(b.Tick));
        return output;
    }

    private static double ApplyCurve(double t, DynamicCurve curve) => curve switch
    {
        DynamicCurve.EaseIn => t * t,
        DynamicCurve.EaseOut => 1.0 - (1.0 - t) * (1.0 - t),
        _ => t,
    };

    private static double DynamicToMultiplier(DynamicLevel level) => level switch
    {
        DynamicLevel.PPP => 0.25,
        DynamicLevel.PP => 0.40,
        DynamicLevel.P => 0.55,
        DynamicLevel.MF => 0.70,
        DynamicLevel.F => 0.85,
        DynamicLevel.FF => 1.00,
        _ => 1.00,
    };
}
