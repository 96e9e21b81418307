namespace Tortarix.Sequencer.Drums;

/// <summary>
/// Per-step sound parameter lock for a drum grid cell: a sound slot swap plus
/// per-step parameter offsets.
/// </summary>
public sealed class DrumStepSound
{
    /// <summary>1-based sound slot; -1 = keep the lane sound.</summary>
    public int Sound { get; set; } = LaneSound;

    public List<DrumStepParameterOffset> Offsets { get; } = [];

    public const int LaneSound = -1;
    public const int MaxOffsets = 8;

    /// <summary>
    /// A lock with no slot swap and no offsets changes nothing.
    /// </summary>
    public bool IsEmpty => Sound == LaneSound && Offsets.Count == 0;

    public DrumStepSound Clone()
    {
        var copy = new DrumStepSound { Sound = Sound };
        // The offsets are value records, so copying the list entries is enough to make the clone
        // independent.
        copy.Offsets.AddRange(Offsets);
        return copy;
    }
}

/// <summary>One parameter lock offset: add <paramref name="Offset"/> to the
/// parameter identified by <paramref name="Parameter"/>.</summary>
public readonly record struct DrumStepParameterOffset(int Parameter, float Offset)
{
}
