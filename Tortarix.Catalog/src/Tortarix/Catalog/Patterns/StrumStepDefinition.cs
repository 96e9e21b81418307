namespace Tortarix.Catalog.Patterns;

/// <summary>A single step within a strum pattern.</summary>
/// <param name="Direction">The stroke direction for the step.</param>
/// <param name="StringMask">The strings the step touches, where one bit is one string.</param>
/// <param name="Velocity">The velocity percentage the step renders at.</param>
/// <param name="Technique">The guitar/bass articulation of the step.</param>
/// <param name="StrumSpeed">A per-step strum-speed value.</param>
/// <param name="Sustain">The per-step sustain mode.</param>
public readonly record struct StrumStepDefinition(string Direction, int StringMask, double Velocity, GuitarBassArticulation Technique = GuitarBassArticulation.Sustain, double StrumSpeed = 0, SustainMode Sustain = SustainMode.Default)
{
	/// <summary>The stroke direction for the step.</summary>
	public string Direction { get; init; } = Direction;

	/// <summary>The strings the step touches, where one bit is one string.</summary>
	public int StringMask { get; init; } = StringMask;

	/// <summary>The velocity percentage the step renders at.</summary>
	public double Velocity { get; init; } = Velocity;

	/// <summary>The guitar/bass articulation of the step.</summary>
	public GuitarBassArticulation Technique { get; init; } = Technique;

	/// <summary>A per-step strum-speed value.</summary>
	public double StrumSpeed { get; init; } = StrumSpeed;

	/// <summary>The per-step sustain mode.</summary>
	public SustainMode Sustain { get; init; } = Sustain;
}
