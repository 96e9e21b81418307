using Tortarix.Sequencer.Drums;

namespace Tortarix.Sequencer.Midi;

/// <summary>
/// An output that can play a note with a per-hit drum sound choice, kept apart
/// from <see cref="IMidiOutput"/>.
/// </summary>
public interface IPerHitSoundOutput
{
    /// <summary>
    /// Takes the same track, instrument, note and velocity as a plain note-on, plus the drum sound
    /// for this hit.
    /// </summary>
    void NoteOnWithSound(int trackId, string instrumentId, int midiNote, float velocity, DrumStepSound sound);
}
