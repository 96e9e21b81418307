namespace Tortarix.Sequencer.Drums;

/// <summary>How long one step lasts.</summary>
public enum DrumStepRate
{
    /// <summary>Two sixteenths.</summary>
    Eighth,

    /// <summary>Three evenly spread per beat.</summary>
    EighthTriplet,

    /// <summary>One sixteenth.</summary>
    Sixteenth,

    /// <summary>Six evenly spread per beat.</summary>
    SixteenthTriplet,

    /// <summary>Half a sixteenth.</summary>
    ThirtySecond
}
