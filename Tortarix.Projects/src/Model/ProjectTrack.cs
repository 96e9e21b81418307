/*
 * Track node in the model carrying timing, channel, notes, per-step jagged arrays of flags,
 * levels, bytes and deltas, plus markers and automation blocks, and linking to a parent track, an
 * order value and child links.
 */
using System.Collections.Generic;
using Formatting;
namespace Model;

internal sealed record class ProjectTrack : Node
{
	/// <summary>
	/// The label defaults to a string table entry when none is given at init.
	/// </summary>
	public string Label { get; init; } = StringTable.DecodedString87();

	public long Duration { get; set; }

	public string Notes { get; set; }

	public int Channel { get; set; }

	public List<NamedEntry> Steps { get; init; }

	public bool[][] Mask { get; init; }

	public float[][] Levels { get; init; }

	public byte[][] Payload { get; init; }

	public int? Offset { get; set; }

	public sbyte[][] Deltas { get; init; }

	public byte[][] Samples { get; init; }

	public List<FileHeader> Markers { get; init; }

	public List<IndexBlock> Automation { get; init; }

	/// <summary>
	/// Parent and Order have setters, so a track can be reattached or reordered after it is built.
	/// </summary>
	public ProjectTrack Parent { get; set; }

	public int Order { get; set; }

	public List<Link> Children { get; init; }
}
