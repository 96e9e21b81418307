using Tortarix.Sequencer.Drums;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>One layer of a drum section: the groove, the fill, or one of the accents.</summary>
internal readonly record struct DrumLayer(DrumLayerKind Kind, int AccentIndex)
{
    public static DrumLayer Groove => new(DrumLayerKind.Groove, 0);
    public static DrumLayer Fill => new(DrumLayerKind.Fill, 0);
    public static DrumLayer Accent(int index) => new(DrumLayerKind.Accent, index);
}

/// <summary>
/// Which layers play in which bar of a section, by the rules the schedule plays them: the fill
/// replaces the groove on its bar (0 or below = the last bar), and an accent plays on every bar
/// its cadence picks (bars counted from 1).
/// </summary>
internal static class DrumSectionLayers
{
    /// <summary>The bar's layers, the groove or the fill first and the accents over them.</summary>
    public static List<DrumLayer> LayersInBar(DrumPattern pattern, int bar, int totalBars)
    {
        var layers = new List<DrumLayer> { bar == FillBarIndex(pattern, totalBars) ? DrumLayer.Fill : DrumLayer.Groove };
        for (int i = 0; i < pattern.Accents.Count; i++)
        {
            int every = pattern.Accents[i].PlayEveryNBars;
            if (every > 0 && (bar + 1) % every == 0)
                layers.Add(DrumLayer.Accent(i));
        }
        return layers;
    }

    public static bool PlaysInBar(DrumPattern pattern, DrumLayer layer, int bar, int totalBars) =>
        LayersInBar(pattern, bar, totalBars).Contains(layer);

    /// <summary>The steps of the layer, or null when the pattern has no such layer.</summary>
    public static DrumPattern? SourceFor(DrumPattern pattern, DrumLayer layer) => layer.Kind switch
    {
        DrumLayerKind.Fill => pattern.Fill,
        DrumLayerKind.Accent => layer.AccentIndex >= 0 && layer.AccentIndex < pattern.Accents.Count
            ? pattern.Accents[layer.AccentIndex].Pattern : null,
        _ => pattern,
    };

    public static string NameOf(DrumPattern pattern, DrumLayer layer) => layer.Kind switch
    {
        DrumLayerKind.Fill => "Fill",
        DrumLayerKind.Accent => layer.AccentIndex >= 0 && layer.AccentIndex < pattern.Accents.Count
            ? pattern.Accents[layer.AccentIndex].Name : "Accent",
        _ => "Groove",
    };

    /// <summary>The layer's name and where it plays, e.g. "Accent 1 · every 2 bars".</summary>
    public static string Describe(DrumPattern pattern, DrumLayer layer, int totalBars)
    {
        int fillBar = FillBarIndex(pattern, totalBars);
        string where = layer.Kind switch
        {
            DrumLayerKind.Fill => fillBar >= 0 ? $"bar {fillBar + 1}" : "not placed",
            DrumLayerKind.Accent when SourceFor(pattern, layer) is not null =>
                pattern.Accents[layer.AccentIndex].PlayEveryNBars switch
                {
                    <= 0 => "off",
                    1 => "every bar",
                    var n => $"every {n} bars",
                },
            DrumLayerKind.Accent => "not placed",
            _ => fillBar >= 0 ? $"every bar but bar {fillBar + 1}" : "every bar",
        };
        return $"{NameOf(pattern, layer)} · {where}";
    }

    /// <summary>The 0-based bar the fill plays on, or -1 without a fill.</summary>
    private static int FillBarIndex(DrumPattern pattern, int totalBars)
    {
        if (pattern.Fill is null || totalBars <= 0) return -1;
        return pattern.FillBar <= 0 ? totalBars - 1 : Math.Clamp(pattern.FillBar - 1, 0, totalBars - 1);
    }
}
