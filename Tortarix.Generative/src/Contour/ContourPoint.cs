namespace Tortarix.Generative.Contour;

/// <summary>
/// A single point on a contour curve: where in time (0–1 along the target's length) and
/// what vertical value (0–1 across the target's range) the contour wants.
/// </summary>
/// <param name="Time">Normalized position along the target's length, 0–1.</param>
/// <param name="Pitch">Normalized vertical position within the target's range, 0–1
/// (0 = the bottom of the range, 1 = the top).</param>
public readonly record struct ContourPoint(float Time, float Pitch);
