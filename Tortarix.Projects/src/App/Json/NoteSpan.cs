/*
 * Immutable note record with pitch, label, and start and end ticks.
 */
namespace App.Json;

internal record NoteSpan(int Pitch, string Label, long StartTick, long EndTick);
