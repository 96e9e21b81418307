/*
 * Builds the chord-plus-arpeggio rhythm skeletons on a 16-step bar and assigns default step roles
 * by grid position. ChordPlusPicks fills the eight even steps with down strokes and turns one of
 * them into an accented chord hit, while NaturalRoleForStep supplies the role for the others.
 */
using System.Collections.Immutable;

namespace Tortarix.Sequencer.Guitar.Templates;

public static partial class BuiltInRhythms
{
    /// <summary>
    /// Generates a chord+arpeggio hybrid skeleton with a chord accent on the specified beat.
    /// </summary>
    public static RhythmSkeleton ChordPlusPicks(int chordBeat)
    {
        var velocities = new[] { 0.65f, 0.72f, 0.68f, 0.65f, 0.63f, 0.65f, 0.62f, 0.68f };
        // Four steps per beat, so beats 1 to 4 map to steps 0, 4, 8 and 12; for example chordBeat
        // 3 gives step 8.
        var accentStep = (chordBeat - 1) * 4;
        
        var builder = ImmutableArray.CreateBuilder<SkeletonStep>(16);
        for (var i = 0; i < 16; i++) builder.Add(SkeletonStep.Rest);
        
        for (var k = 0; k < 8; k++)
        {
            var step = k * 2;
            if (step == accentStep)
            {
                builder[step] = new SkeletonStep(StrumDirection.Down, StepRole.Accent, 0.90f) { StrumSpeed = 0.5 };
            }
            else
            {
                // Non-accent hits take velocities[k], so step 6 (k 3) gets 0.65 with role Offbeat,
                // and StrumSpeed stays at 0.
                builder[step] = new SkeletonStep(StrumDirection.Down, NaturalRoleForStep(step), velocities[k]);
            }
        }
        
        var name = chordBeat == 1 ? "Chord + Arpeggio" : $"Chord + Arpeggio (Beat {chordBeat})";
        
        return new RhythmSkeleton($"chord-plus-picks-beat-{chordBeat}", name, 4, 16, builder.ToImmutable())
        {
            Description = chordBeat == 1 
                ? "Full chord on beat 1, single strings for the rest of the bar"
                : $"Single strings with a chord accent on beat {chordBeat}",
            Category = StrumCategory.Arpeggio
        };
    }

    /// <summary>
    /// Position in the bar decides the role: step 18 wraps to 2 and is an Offbeat, and every odd
    /// step falls through to Pickup.
    /// </summary>
    public static StepRole NaturalRoleForStep(int step) => (step % 16) switch
    {
        0 or 8  => StepRole.Downbeat,
        4 or 12 => StepRole.Backbeat,
        2 or 6 or 10 or 14 => StepRole.Offbeat,
        _       => StepRole.Pickup
    };
}
