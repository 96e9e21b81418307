namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>A collection of control values and the SFZ instrument inside which they are defined.</summary>
public record SfzControl
{
	/// <summary>Default values for CC controllers, referenced at the start of playback.</summary>
	/// <remarks>The controller number is the key, and the default value is the value.</remarks>
	public IReadOnlyDictionary<int, float> CcDefaults { get; init; } = new Dictionary<int, float>();

	/// <summary>Labels for CC controllers.</summary>
	/// <remarks>The controller number is the key, and the label is the value.</remarks>
	public IReadOnlyDictionary<int, string> CcLabels { get; init; } = new Dictionary<int, string>();

	/// <summary>The default (relative) path from which samples are loaded.</summary>
	public required string DefaultPath { get; init; }

	/// <summary>The control opcodes that were defined in the SFZ file.</summary>
	public required IReadOnlyList<OpCode> Opcodes { get; init; }
}
