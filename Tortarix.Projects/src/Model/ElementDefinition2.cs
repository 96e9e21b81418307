/*
 * Declares immutable positional records for links, file headers, offsets, jobs and index blocks,
 * whose value equality compares List members by reference rather than by contents.
 */
using App.Json;

namespace Model;
internal record Link(
    string Name,
    int Index,
    ProjectTrack Target
    );

internal record FileHeader(
    int Major,
    int Minor,
    string Label,
    bool Compressed,
    byte Level,
    byte Priority,
    byte Retries = 0
    );

internal record Offset(
    int Index,
    float Value
    );

internal record JobRecord(
    long Id,
    string Name,
    List<NoteEvent3> Steps,
    List<string> Tags,
    string? Owner,
    string? Path,
    string? Note,
    List<string>? Effects = null
);

/// <summary>
/// Offsets defaults to null rather than an empty list, so readers must null-check it before
/// iterating.
/// </summary>
internal record IndexBlock(
    int Start,
    int Length,
    int Count,
    List<Offset>? Offsets = null
    );
