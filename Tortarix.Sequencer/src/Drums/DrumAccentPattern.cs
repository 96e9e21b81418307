/*
 * Pairs a drum pattern with a name and a bar interval; Clone builds a new instance from the
 * pattern's own Clone result, keeping both settings.
 */
namespace Tortarix.Sequencer.Drums;

public sealed class DrumAccentPattern
{
    public DrumAccentPattern(DrumPattern pattern)
    {
        Pattern = pattern;
    }

    public DrumPattern Pattern { get; }
    public string Name { get; set; } = "Accent";
    /// <summary>
    /// Defaults to playing every second bar.
    /// </summary>
    public int PlayEveryNBars { get; set; } = 2;

    public DrumAccentPattern Clone()
        => new((DrumPattern)Pattern.Clone()) { Name = Name, PlayEveryNBars = PlayEveryNBars };
}
