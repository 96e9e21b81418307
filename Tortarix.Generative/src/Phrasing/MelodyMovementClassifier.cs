/*
 * Labels the move from one note to the next, checking in order: same pitch is a repeat, landing on
 * degree 1 resolves, landing on degree 7 is tension, and anything else is a step or a leap.
 */
namespace Tortarix.Generative.Phrasing;

public static class MelodyMovementClassifier
{
    public static MelodyMovement Classify(
        int lastDegree,
        int targetDegree,
        int lastMidi,
        int targetMidi,
        int degreeCount)
    {
        // A negative lastMidi is never counted as a repeat.
        if (lastMidi >= 0 && lastMidi == targetMidi)
        {
            return MelodyMovement.Repeat;
        }

        if (targetDegree == 1)
        {
            return MelodyMovement.Resolve;
        }

        if (targetDegree == 7)
        {
            return MelodyMovement.Tension;
        }

        // If either degree is zero or below, the semitone distance decides instead, with two or
        // fewer being stepwise.
        if (lastDegree <= 0 || targetDegree <= 0)
        {
            return Math.Abs(targetMidi - lastMidi) <= 2
                ? MelodyMovement.Stepwise
                : MelodyMovement.Leap;
        }

        return IsStepwise(lastDegree, targetDegree, degreeCount)
            ? MelodyMovement.Stepwise
            : MelodyMovement.Leap;
    }

    public static bool IsStepwise(int fromDegree, int toDegree, int degreeCount)
    {
        int raw = Math.Abs(fromDegree - toDegree);

        // Adjacent degrees, or the first and last degree, count as a step: with 7 degrees, 1 and 7
        // give raw 6 = 7 - 1.
        return raw == 1 || raw == degreeCount - 1;
    }
}
