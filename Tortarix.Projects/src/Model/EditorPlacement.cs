using Tortarix.Sequencer.Model;

namespace Model;

/// <summary>
/// Represents a cue placed on a track and layer, with its timing and processing.
/// </summary>
internal record Cue(
    string Name,
    long Start,
    int Track = 0,
    int Layer = -1,
    float Volume = 1f,
    long Duration = 0,
    Envelope? Processing = null)
{
    /// <summary>
    /// This replaces the generated positional property, so the initializer is what stores the
    /// constructor argument; without it Processing would stay null whatever was passed. It stays
    /// part of equality, deconstruction and with-expressions like the other parameters.
    /// </summary>
    public Envelope? Processing { get; init; } = Processing;
}

/// <summary>
/// Represents the processing settings of a cue.
/// </summary>
internal record Envelope(
    Point3D? Origin = null,
    Point3D? Target = null,
    Point3D? Anchor = null,
    float AttackTime = 0f,
    float AttackLevel = 0f,
    float HoldTime = 0f,
    float MinimumLevel = -100f,
    float DecayTime = 0f,
    float MaximumLevel = 1f,
    float Ratio = 10f,
    float Limit = 100f,
    float Offset = 0f,
    float Delay = 0f,
    float Skew = 0f,
    FadeCurve Curve = default,
    bool Looping = false,
    bool Reversed = false,
    float Gain = 0f)
{
}

/// <summary>
/// Represents a point with three coordinates.
/// </summary>
internal record Point3D(
    float X,
    float Y,
    float Z) { }
