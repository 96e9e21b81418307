namespace Tortarix.Sequencer.Midi;

/// <summary>Which continuous pitch motion is put on an ongoing note.</summary>
public enum NoteEffect
{
    /// <summary>
    /// Plain held pitch with no motion.
    /// </summary>
    None,

    /// <summary>A cyclic oscillation about a fixed base pitch.</summary>
    Vibrato,

    /// <summary>A linear ramp toward the next distinct pitch.</summary>
    Glissando
}
