namespace Tortarix.Audio.KiwiSynth;

/// <summary>One note an engine generated, as drained from the native host.</summary>
public readonly record struct GeneratedMidiNote(int TrackId, bool IsNoteOn, int Note, float Velocity);
