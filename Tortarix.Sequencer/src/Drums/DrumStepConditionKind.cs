namespace Tortarix.Sequencer.Drums;

/// <summary>Which condition decides whether a step's probability applies.</summary>
public enum DrumStepConditionKind
{
    /// <summary>The probability always applies — a plain weighted roll.</summary>
    Always,

    /// <summary>The first time this drummer runs in the song.</summary>
    FirstPass,

    /// <summary>On the last bar.</summary>
    LastBar,

    /// <summary>On every nth playing of this drummer.</summary>
    EveryNth
}
