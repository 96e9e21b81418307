namespace Tortarix.Sequencer.BowedStrings;

/// <summary>Which way the bow travels on one note.</summary>
public enum BowDirection
{
    /// <summary>From the frog toward the tip — usually the stronger stroke.</summary>
    DownBow,

    /// <summary>From the tip toward the frog — the lighter return stroke.</summary>
    UpBow
}
