using System.Collections.Generic;

namespace Tortarix.Audio.Kiwipulse;

/// <summary>One kit row: the voice a track plays.</summary>
/// <param name="Track">The kit row number.</param>
/// <param name="MidiNote">The MIDI note the row is mapped to.</param>
/// <param name="Name">Display name of the row.</param>
/// <param name="Machine">The machine that renders the row.</param>
/// <param name="ChokeGroup">Choke group of the row.</param>
/// <param name="Chromatic">Whether the row is played pitched.</param>
/// <param name="Muted">Whether the row is muted.</param>
/// <param name="Gain">Level of the row.</param>
/// <param name="Pan">Stereo position of the row.</param>
public sealed record KiwipulseDrum(int Track, int MidiNote, string Name, string Machine, int ChokeGroup, bool Chromatic, bool Muted, float Gain, float Pan);

/// <summary>One named macro knob and its value.</summary>
/// <param name="Index">Position of the macro.</param>
/// <param name="Name">The macro's name.</param>
/// <param name="Value">The macro's value.</param>
public sealed record KiwipulseMacro(int Index, string Name, float Value);

/// <summary>One trigger to a <c>Kiwipulse</c> voice.</summary>
/// <param name="Track">The kit row number.</param>
/// <param name="SampleTime">Sample clock of the trigger; <see cref="Immediate"/> means "play now".</param>
/// <param name="Velocity">Scales the voice's level.</param>
/// <param name="MidiNote">The MIDI note the voice is fired under; 60 by default.</param>
/// <param name="SoundOverride">-1 (default) triggers the program's own sample; otherwise that sample id.</param>
/// <param name="Locks">Optional per-trigger parameter locks.</param>
public sealed record KiwipulseHit(int Track, long SampleTime, float Velocity, int MidiNote = KiwipulseHit.UnpitchedNote, int SoundOverride = KiwipulseHit.OwnSound, System.Collections.Generic.IReadOnlyList<KiwipulseLock>? Locks = null)
{
    /// <summary>SoundOverride = "the program's own sample".</summary>
    public const int OwnSound = -1;

    /// <summary>MidiNote default = 60.</summary>
    public const int UnpitchedNote = 60;

    /// <summary>SampleTime = <c>Immediate</c> = play now.</summary>
    public const long Immediate = -1;

    /// <summary>A preview trigger: track N's own sample at the default note, played now.</summary>
    public static KiwipulseHit Preview(int track, float velocity) => new(track, Immediate, velocity);
}

/// <summary>One voice parameter and its range.</summary>
/// <param name="ParamId">Parameter id.</param>
/// <param name="Name">The knob name.</param>
/// <param name="Minimum">Param scale minimum.</param>
/// <param name="Maximum">Param scale maximum.</param>
/// <param name="Default">Parameter default value.</param>
/// <param name="IsSwitch">Switch param (a small value set per <see cref="ChoiceCount"/>).</param>
/// <param name="ChoiceCount">Switch state count.</param>
public sealed record KiwipulseParameter(int ParamId, string Name, float Minimum, float Maximum, float Default, bool IsSwitch, int ChoiceCount);

/// <summary>Aggregate voice counters.</summary>
/// <param name="Queued">Event messages accepted.</param>
/// <param name="Played">Hits turned into running voices.</param>
/// <param name="Dropped">Hits discarded.</param>
/// <param name="Late">Hits turned into voices after their sample time.</param>
/// <param name="Flushed">Events discarded by flush or reload.</param>
public sealed record KiwipulseStats(uint Queued, uint Played, uint Dropped, uint Late, uint Flushed);
