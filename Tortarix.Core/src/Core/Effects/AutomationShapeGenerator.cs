/*
 * Builds a fresh list of breakpoints for a named automation shape over a tick range, scaled
 * between minValue and maxValue. Ticks come out in ascending order when lengthTicks is positive,
 * and any shape not listed falls back to the flat midpoint.
 */
using System.Runtime.InteropServices;

namespace Tortarix.Core.Effects;

public static class AutomationShapeGenerator
{
    public static List<AutomationPoint> Generate(
        AutomationShape shape,
        long startTick,
        long lengthTicks,
        float minValue = 0f,
        float maxValue = 1f)
    {
        static float Mid(float a, float b) => a + (b - a) * 0.5f;

        long endTick = startTick + lengthTicks;
        // Integer division rounds down: length 5 from tick 0 puts the middle at tick 2.
        long midTick = startTick + lengthTicks / 2;

        // E.g. start 0, length 1000: Swell peaks at 500, BuildAndDrop peaks at 800 (it multiplies
        // before dividing), and Flat with range 0 to 1 gives one point at 0.5.
        return shape switch
        {
            AutomationShape.Flat =>
            [
                new AutomationPoint(startTick, Mid(minValue, maxValue)),
            ],
            AutomationShape.RampUp =>
            [
                new AutomationPoint(startTick, minValue),
                new AutomationPoint(endTick, maxValue),
            ],
            AutomationShape.RampDown =>
            [
                new AutomationPoint(startTick, maxValue),
                new AutomationPoint(endTick, minValue),
            ],
            AutomationShape.Swell =>
            [
                new AutomationPoint(startTick, minValue),
                new AutomationPoint(midTick, maxValue),
                new AutomationPoint(endTick, minValue),
            ],
            AutomationShape.Dip =>
            [
                new AutomationPoint(startTick, maxValue),
                new AutomationPoint(midTick, minValue),
                new AutomationPoint(endTick, maxValue),
            ],
            AutomationShape.BuildAndDrop =>
            [
                new AutomationPoint(startTick, minValue),
                new AutomationPoint(startTick + lengthTicks * 4 / 5, maxValue),
                new AutomationPoint(endTick, minValue),
            ],
            _ => [new AutomationPoint(startTick, Mid(minValue, maxValue))],
        };
    }
}
