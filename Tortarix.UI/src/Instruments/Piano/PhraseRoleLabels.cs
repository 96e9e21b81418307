using System.Collections.Immutable;

namespace Tortarix.UI.Instruments.Piano;

/// <summary>
/// Names the parts of a phrase from its tension curve, one label per curve point, for the phrase
/// band over the piano roll ("Peak" and "Resolve" are drawn highlighted).
/// </summary>
internal static class PhraseRoleLabels
{
    public static ImmutableArray<string> Resolve(ImmutableArray<float> tension)
    {
        if (tension.IsDefaultOrEmpty) return [];
        var peak = tension.IndexOf(tension.Max());
        var labels = ImmutableArray.CreateBuilder<string>(tension.Length);
        for (var i = 0; i < tension.Length; i++)
        {
            var prev = i > 0 ? tension[i - 1] : tension[i];
            labels.Add(i == peak && tension[i] > tension[0] ? "Peak"
                : i == tension.Length - 1 && tension[i] < prev ? "Resolve"
                : i == 0 ? "Open"
                : tension[i] > prev ? "Build"
                : tension[i] < prev ? "Release"
                : "Hold");
        }
        return labels.MoveToImmutable();
    }
}
