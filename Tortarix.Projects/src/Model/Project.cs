/*
 * Declares node records whose positional parameters are partly redeclared as settable properties,
 * leaving the rest init-only.
 */
using App.Json;
using System.Collections.Generic;
namespace Model;
internal record Marker(string Label, long Position, List<NoteEvent3>? Events = null) : Node
{
    public string Label { get; set; } = Label;
    public long Position { get; set; } = Position;
}
/// <summary>
/// Name, Notes and Voices keep their synthesized init-only properties, so only Offset, Effect,
/// Filter and Mixer can change after construction.
/// </summary>
internal record Track3(string Name, long Offset, SongHeader? Effect = null, List<Segment>? Notes = null, Cue? Filter = null, LayoutOptions? Mixer = null, List<VoiceParams>? Voices = null) : Node
{
    public long Offset { get; set; } = Offset;
    public SongHeader? Effect { get; set; } = Effect;
    public Cue? Filter { get; set; } = Filter;
    public LayoutOptions? Mixer { get; set; } = Mixer;
}
internal record Riff(string Title, long Length, List<ProjectEntry>? Phrases = null, string? ToneMode = null) : Node
{
    public string Title { get; set; } = Title;
    public long Length { get; set; } = Length;
}
