using System.Collections.Generic;
using System.Threading;
using Tortarix.Core;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.Audio.Kiwipulse;

/// <summary>Routes the score's notes onto the kit.</summary>
/// <remarks>
/// <para>The piano roll's pitch axis is the pad axis, so a drum track is
/// written as notes 60..67 and played with the engine. The <i>same</i> note
/// can still name a <i>sound</i> ("use the snare") through
/// <see cref="NoteOnWithSound"/> — that is what the per-hit sound selector
/// writes.</para>
/// <para><see cref="SendCC"/>, <see cref="PitchBend"/> and
/// <see cref="NoteOff"/> are accepted and discarded.</para>
/// </remarks>
internal sealed partial class KiwipulseMidiOutput : IMidiOutput, IPerHitSoundOutput
{
    /// <summary>Creates the sink.</summary>
    /// <param name="host">The host the kit is slotted into.</param>
    public KiwipulseMidiOutput(IKiwipulseHost host)
    {
        _host = host;
    }

    /// <inheritdoc />
    public void NoteOn(int trackId, string instrumentId, int midiNote, float velocity,
        Articulation articulation = Articulation.Sustain, long durationTicks = 0)
    {
        // A track whose session has no kit loaded drops every hit silently.
        IKiwipulseSession session = _host.SessionForRenderId(trackId);
        if (!session.HasKit) return;

        // Notes 60..67 map to pads 0..7; anything else has no pad.
        int pad = midiNote - 60;
        if (pad < 0 || pad >= 8)
        {
            // Only the first eight out-of-zone hits are logged, counted across all tracks and for
            // the life of this sink, so a badly written track cannot flood the log. Interlocked
            // keeps the count exact if notes arrive from several threads.
            if (Interlocked.Increment(ref _outsidePadZoneCount) <= 8)
                Logger.Warn($"[Kiwipulse] note {midiNote} falls outside the kit's pad zone (60–67), so this hit plays nothing");
            return;
        }

        // The -1 sound and null locks mean the pad plays its own sound with no parameter locks.
        session.Play(new KiwipulseHit(pad, _host.FrameClock, velocity, 60, -1, null));
    }

    /// <inheritdoc />
    /// <remarks>
    /// The override is validated against the kit here, because a stale
    /// playback snapshot or a renamed kit must fall back to the pad's native
    /// sound rather than tone-map into nowhere.
    /// </remarks>
    public void NoteOnWithSound(int trackId, string instrumentId, int midiNote, float velocity, DrumStepSound sound)
    {
        IKiwipulseSession session = _host.SessionForRenderId(trackId);
        if (!session.HasKit) return;

        int pad = midiNote - 60;
        if (pad < 0 || pad >= 8)
        {
            // Off-zone notes go through NoteOn so they share its warning cap and drop the sound
            // choice.
            NoteOn(trackId, instrumentId, midiNote, velocity); // off-zone counts against its own cap
            return;
        }

        session.Play(new KiwipulseHit(pad, _host.FrameClock, velocity, 60,
            ResolveOverride(session, sound.Sound), ResolveLocks(session, pad, sound)));
    }

    /// <summary>
    /// Turns a baked step's offsets into real parameter locks: scales each
    /// offset by the parameter's range.
    /// </summary>
    private static IReadOnlyList<KiwipulseLock>? ResolveLocks(IKiwipulseSession session, int kitTrack, DrumStepSound sound)
    {
        // Null, not an empty list, means the hit carries no locks.
        if (sound.Offsets.Count == 0) return null;
        IReadOnlyList<KiwipulseParameter> registry = session.LockableParameters(kitTrack);
        if (registry.Count == 0) return null;

        List<KiwipulseLock>? locks = null;
        foreach (DrumStepParameterOffset offset in sound.Offsets)
        {
            KiwipulseParameter? target = null;
            foreach (KiwipulseParameter parameter in registry)
                if (parameter.ParamId == offset.Parameter) { target = parameter; break; }
            // The registry is searched linearly for each offset, so the cost grows with offsets
            // times parameters. Duplicate offsets for one parameter each produce a lock.
            if (target is null) continue; // a renamed kit slot: drop the lock, keep the hit
            (locks ??= []).Add(new KiwipulseLock(
                offset.Parameter,
                offset.Offset * (target.Maximum - target.Minimum)));
        }
        return locks;
    }

    /// <summary>
    /// Returns the sound index if it names a real kit slot, or -1 for every
    /// other value (the sentinel, or an index this kit does not have).
    /// </summary>
    private static int ResolveOverride(IKiwipulseSession session, int sound)
    {
        // -1 is the sentinel for no override and passes straight through.
        if (sound == -1) return -1;
        if (sound < 0 || sound >= session.Drums.Count) return -1;
        return sound;
    }

    // ----- unused verbs --------------------------------------------------

    public void NoteOff(int trackId, string instrumentId, int midiNote) { }

    public void PitchBend(int trackId, string instrumentId, short value) { }

    public void SendCC(int trackId, string instrumentId, byte controller, byte value) { }
}
