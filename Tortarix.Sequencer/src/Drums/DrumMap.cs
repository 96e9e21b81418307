/*
 * Maps drum voice roles to the MIDI note numbers they emit. It offers a GM preset and a lookup
 * that falls back for roles with no entry.
 */
using System.Collections.ObjectModel;

namespace Tortarix.Sequencer.Drums;

/// <summary>
/// MIDI note numbers emitted per drum voice role (GM defaults).
/// </summary>
public sealed record DrumMap(string Name, IReadOnlyDictionary<DrumVoiceRole, int> Notes)
{
    /// <summary>
    /// Preset built once and shared; the dictionary is wrapped read-only so callers cannot change
    /// its entries through it.
    /// </summary>
    public static DrumMap GM { get; } = new(
        "GM",
        new ReadOnlyDictionary<DrumVoiceRole, int>(
            new Dictionary<DrumVoiceRole, int>
            {
                [DrumVoiceRole.Kick] = 36,
                [DrumVoiceRole.Snare] = 38,
                [DrumVoiceRole.HiHatClosed] = 42,
                [DrumVoiceRole.HiHatOpen] = 46,
                [DrumVoiceRole.Tom1] = 45,
                [DrumVoiceRole.Tom2] = 43,
                [DrumVoiceRole.Tom3] = 41,
                [DrumVoiceRole.Crash] = 49,
                [DrumVoiceRole.Ride] = 51,
                [DrumVoiceRole.Clap] = 39,
                [DrumVoiceRole.Rimshot] = 37,
                [DrumVoiceRole.Cowbell] = 56,
                [DrumVoiceRole.Percussion] = 60,
            }));

    /// <summary>
    /// Roles missing from Notes get note 60, the same number the GM preset gives Percussion.
    /// </summary>
    public int NoteFor(DrumVoiceRole role) => this.Notes.TryGetValue(role, out var note) ? note : 60;
}
