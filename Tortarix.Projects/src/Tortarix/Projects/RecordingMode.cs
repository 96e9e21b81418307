using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
namespace Tortarix.Projects;

/// <summary>
/// Mirrors <see cref="Tortarix.Sequencer.Sequence.RecordingMode"/> at
/// the project level for serialization.
/// </summary>
public enum RecordingMode
{
	/// <summary>
	/// Member order fixes the underlying numbers, so reordering changes any numerically stored
	/// value.
	/// </summary>
	Idle,
	Listen,
	Overdub,
	Replace,
}
