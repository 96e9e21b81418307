/*
 * Timeline node holding strokes and an optional tone color at a tick; Name and Tick are redeclared
 * with setters, so both stay mutable.
 */
using System.Collections.Generic;

namespace Model;

internal record class ToneStrokeSet(string Name, long Tick, List<JobRecord>? Strokes = null, string? ToneColor = null) : Node
{
	public string Name { get; set; } = Name;

	public long Tick { get; set; } = Tick;
}
