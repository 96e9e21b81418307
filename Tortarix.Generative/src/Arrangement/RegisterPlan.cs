using Tortarix.Generative.Background;

namespace Tortarix.Generative.Arrangement;

public sealed record MidiRange(int Low, int High)
{
    /// <summary>
    /// MIDI octave numbering where note 60 falls in octave 4: 60 / 12 - 1 = 4.
    /// </summary>
    public int Octave => Low / 12 - 1;
}

/// <summary>
/// The single, sanctioned place where the genre library's abstract register hints become fixed pitch ranges.
/// Everything downstream intersects with one of these spans; none of them carries its own private notion
/// of where a part is allowed to go.
/// </summary>
public sealed record RegisterPlan
{
    public required MidiRange Bass { get; init; }

    /// <summary>The span the direction layer may state pitches in.</summary>
    public required MidiRange Pad { get; init; }
    public required MidiRange Melody { get; init; }
}
