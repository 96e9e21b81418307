using Tortarix.Native;

namespace Tortarix.Audio.Voice;

/// <summary>
/// Converts between the tick-based notes the sequencer stores and the beat-based <see cref="VkNote"/>
/// the engine measures. Kept apart from the engine handle because it is pure data conversion.
/// </summary>
internal static class VoiceNoteMarshal
{
    /// <summary>A beat is 480 ticks.</summary>
    public static double TicksToBeats(long ticks) => ticks / 480.0;

    /// <summary>
    /// Values are rounded half away from zero, so a round trip through beats returns the same
    /// ticks. For example 1.5 beats gives 720 ticks, and 0.0010417 beats gives 0.5 ticks, which
    /// becomes 1.
    /// </summary>
    public static long BeatsToTicks(double beats) => (long)Math.Round(beats * 480.0, MidpointRounding.AwayFromZero);

    public static VkNote ToNative(VoiceNote note) => new()
    {
        StartBeat = TicksToBeats(note.StartTick),
        LengthBeats = TicksToBeats(note.DurationTicks),
        MidiPitch = note.MidiNote,
        Correction = note.Correction,
        Reserved = 0,
    };

    public static VoiceNote FromNative(VkNote note) => new(
        note.MidiPitch,
        BeatsToTicks(note.StartBeat),
        BeatsToTicks(note.LengthBeats),
        note.Correction);

    public static VkNote[] ToNative(IReadOnlyList<VoiceNote> notes)
    {
        var native = new VkNote[notes.Count];
        for (int i = 0; i < notes.Count; i++) native[i] = ToNative(notes[i]);
        return native;
    }

    public static VoiceNote[] FromNative(VkNote[] notes, int count)
    {
        var taken = new VoiceNote[count];
        for (int i = 0; i < count; i++) taken[i] = FromNative(notes[i]);
        return taken;
    }
}
