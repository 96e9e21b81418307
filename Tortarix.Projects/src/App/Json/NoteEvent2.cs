/*
 * Immutable note record with pitch, label, tick range and mute flag.
 */
namespace App.Json;

internal record NoteEvent2(int Pitch, string Label, long StartTick, long EndTick, bool IsMuted = false);
