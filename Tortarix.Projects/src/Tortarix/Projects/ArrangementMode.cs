using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;
namespace Tortarix.Projects;

/// <summary>
/// How the arrangement timeline determines per-tick chord/key metadata.
/// </summary>
public enum ArrangementMode
{
	/// <summary>
	/// Each <see cref="Section"/> carries its own chord progression and
	/// tonic+mode. The existing section-based pipeline.
	/// </summary>
	Sections,

	/// <summary>
	/// The project itself carries a single project-level chord sequence
	/// (bootstrapped from a section's progression) and a single project-
	/// level tonic+mode. Tracks read from those, not from sections.
	/// </summary>
	FreeForm,
}
