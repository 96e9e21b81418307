namespace Tortarix.Generative.Background;

/// <summary>
/// A coarse register bucket, from lowest to highest:
///
/// - <see cref="Sub"/>: below the bass register.
/// - <see cref="Low"/>: the bass-ish ceiling / mid-low.
/// - <see cref="Mid"/>: between bass and melody.
/// - <see cref="High"/>: the melody range and above.
///
/// Register is a generation-side concept here, not a specific instrument's range.
/// </summary>
public enum RegisterBand
{
    /// <summary>
    /// Ordered lowest to highest; comparisons of the underlying values depend on this order.
    /// </summary>
    Sub,
    Low,
    Mid,
    High
}
