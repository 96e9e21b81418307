/*
 * Section node holding track events, a parent section, its index, an owning group and an int-keyed
 * group lookup.
 */
using System.Collections.Generic;
using App.Json;
using Formatting;
namespace Model;

internal sealed record class SectionGroup : Node
{
	/// <summary>
	/// The title defaults to a string table entry when none is set at init.
	/// </summary>
	public string Title { get; init; } = StringTable.DecodedString87();

	public long Duration { get; set; }

	public List<NoteEvent2> Tracks { get; init; }

	public SectionGroup Parent { get; set; }

	public int Index { get; set; }

	public Group Owner { get; set; }

	public Dictionary<int, Group> Lookup { get; init; }
}
