/*
 * Turns drum step conditions and link numbers into display text. Short builds a compact tag from
 * the condition kind, an optional "!" for an inverted rule and a link letter, and Format shows
 * "every pass" when that tag is empty.
 */
using Tortarix.Sequencer.Drums;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>
/// Friendly, compact labels for per-step pattern conditions. Nth is
/// display-only; the evaluator still sees the exact stored Nth/Of and Invert.
/// </summary>
internal static class DrumConditionLabels
{
    public static readonly DrumStepConditionKind[] All =
    [
        DrumStepConditionKind.Always,
        DrumStepConditionKind.FirstPass,
        DrumStepConditionKind.LastBar,
        DrumStepConditionKind.EveryNth
    ];

    public static string Name(DrumStepConditionKind kind) => kind switch
    {
        DrumStepConditionKind.FirstPass => "First pass only",
        DrumStepConditionKind.LastBar => "Last bar only",
        DrumStepConditionKind.EveryNth => "Every few passes",
        _ => "Every pass"
    };

    /// <summary>
    /// Link 1 maps to "a", 2 to "b" and so on, while zero means no link and gives an empty string.
    /// </summary>
    public static string LinkLetter(byte link) =>
        link == 0 ? "" : ((char)('a' + link - 1)).ToString();

    public static string LinkName(byte link) =>
        link == 0 ? "None" : LinkLetter(link);

    public static string Short(DrumStepCondition condition)
    {
        if (!condition.IsSet)
            return "";

        string text = condition.Kind switch
        {
            DrumStepConditionKind.FirstPass => "1st",
            DrumStepConditionKind.LastBar => "lst",
            DrumStepConditionKind.EveryNth => $"{Math.Max(1, (int)condition.Nth)}:{Math.Max(1, (int)condition.Of)}",
            _ => ""
        };
        if (condition.HasRule && condition.Invert)
            text = "!" + text;
        return condition.IsLinked ? text + LinkLetter(condition.Link) : text;
    }

    public static string Format(DrumStepCondition condition)
    {
        string text = Short(condition);
        // An unset condition gives empty text here, as does the Always kind with no inverted rule
        // and no link.
        return text.Length == 0 ? "every pass" : text;
    }
}
