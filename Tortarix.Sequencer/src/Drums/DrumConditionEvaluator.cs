/*
 * Decides whether a drum step plays on the current pass by testing its condition kind against the
 * row pass and transport bar, then applying the optional inversion. Always returns before the
 * inversion step, so an inverted Always still plays.
 */
using System;

namespace Tortarix.Sequencer.Drums;

public static class DrumConditionEvaluator
{
    public static bool ShouldPlay(DrumStepCondition condition, DrumPassContext pass)
    {
        if (condition.Kind == DrumStepConditionKind.Always) return true;

        // Any unlisted kind counts as true, so with Invert set it never plays.
        bool result = condition.Kind switch
        {
            DrumStepConditionKind.FirstPass =>
                pass.RowPass == 0,
            DrumStepConditionKind.LastBar =>
                pass.TransportBar == pass.TotalBars - 1,
            DrumStepConditionKind.EveryNth =>
                IsNthPass(condition, pass.RowPass),
            _ => true
        };

        return condition.Invert ? !result : result;
    }

    private static bool IsNthPass(DrumStepCondition condition, int rowPass)
    {
        // Of is at least 1 and Nth is clamped into 1..Of. For example, Of 4 and Nth 2 plays on row
        // passes 1, 5 and 9. Of 0 becomes 1, so every pass plays.
        int of = Math.Max(1, (int)condition.Of);
        int nth = Math.Clamp((int)condition.Nth, 1, of);
        return rowPass % of == nth - 1;
    }
}
