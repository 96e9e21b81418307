using Tortarix.Audio.Voice;

namespace Tortarix.Audio.Voice;

/// <summary>
/// A transcribed note, in the units the rest of the app uses: ticks at 480 per quarter note. The
/// native engine works in beats, so the conversion lives on one side of the boundary —
/// <c>VoiceNoteMarshal</c> — rather than being re-derived at every call site.
/// </summary>
public readonly record struct VoiceNote(int MidiNote, long StartTick, long DurationTicks, float Correction = 1f);
