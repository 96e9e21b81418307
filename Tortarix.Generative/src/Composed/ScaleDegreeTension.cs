namespace Tortarix.Generative.Composed;

/// <summary>
/// The tonal-stability ordering assigned to a diatonic scale degree, used to derive a
/// tension curve from a phrase's own harmonic roles rather than hand-authoring one per genre:
/// the tonic is the reference (zero tension), the mediant and dominant sit just above it, the
/// supertonic and submediant in the middle, the subdominant higher still, and the leading
/// tone maximal. Any non-diatonic pitch (a <c>scaleDegree</c> of 0 or out of range) takes a
/// fixed chromatic penalty.
/// </summary>
public static class ScaleDegreeTension
{
    /// <summary>
    /// Lies below MaxDiatonic, so a chromatic note is scored as less tense than the leading tone.
    /// </summary>
    private const float ChromaticPenalty = 3f;

    /// <summary>
    /// Tonal-instability weight per scale degree (1-based, with <c>Major[0]</c>/<c>Minor[0]</c>
    /// unused padding so the array indexes straight off <see cref="Scales.DiatonicScale.GetDegree"/>'s
    /// 1-based result): tonic 0, mediant and dominant 1, supertonic and submediant 2,
    /// subdominant 3, leading tone 4. Minor differs at degrees 5 and 6: the dominant weighs 2
    /// and the submediant 1.
    /// </summary>
    private static readonly float[] Major = { 0f, 0f, 2f, 1f, 3f, 1f, 2f, 4f };
    /// <summary>
    /// Index 0 is padding that Of never reads, because degrees of 0 or less return early.
    /// </summary>
    private static readonly float[] Minor = { 0f, 0f, 2f, 1f, 3f, 2f, 1f, 4f };

    /// <summary>The highest diatonic weight any scale degree can take — the leading tone's.</summary>
    public const float MaxDiatonic = 4f;

    /// <summary>
    /// The tonal-instability weight of <paramref name="scaleDegree"/> (1-based) in a major
    /// (<paramref name="isMinor"/> false) or minor scale. A non-positive or out-of-range
    /// degree is a non-diatonic pitch and takes <see cref="ChromaticPenalty"/> outright.
    /// </summary>
    public static float Of(int scaleDegree, bool isMinor)
    {
        if (scaleDegree <= 0)
        {
            return ChromaticPenalty;
        }

        float[] table = isMinor ? Minor : Major;
        // Degree 8 or above is past the table's end and receives the chromatic penalty.
        return scaleDegree < table.Length ? table[scaleDegree] : ChromaticPenalty;
    }
}
