/*
 * Timeline node grouping named clips at a tick; Name and Tick are redeclared with setters, so both
 * stay mutable after construction, unlike init-only positional properties.
 */
using System.Collections.Generic;

namespace Model;

internal record class ClipSequence(string Name, long Tick, List<Cue>? Clips = null) : Node
{
	public string Name { get; set; } = Name;

	public long Tick { get; set; } = Tick;
}
