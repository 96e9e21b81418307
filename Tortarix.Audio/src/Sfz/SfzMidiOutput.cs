using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Tortarix.Audio.Vst3;
using Tortarix.Core;
using Tortarix.FileFormats.Sfz.DTO;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Log = Tortarix.Core.Logger;

namespace Tortarix.Audio.Sfz;

/// <summary>
/// <see cref="IMidiOutput"/> backed by an SFZ instrument.
/// Resolves regions, loads samples, and dispatches them to an <see cref="ISamplePlayer"/>.
/// </summary>
public sealed partial class SfzMidiOutput : IMidiOutput, IInstrumentCapabilities
{
    public SfzMidiOutput(ISfzInstrumentProvider provider, ISamplePlayer player, TickTiming timing)
    {
        _provider = provider;
        _player   = player;
        _timing   = timing;
    }

    private const int MaxPolyphony = 8;

    private readonly ISfzInstrumentProvider _provider;
    private readonly ISamplePlayer _player;
    private readonly TickTiming _timing;
    private readonly ConcurrentDictionary<(int trackId, int midiNote), ActiveNote> _activeNotes = [];
    private readonly ConcurrentDictionary<string, (int, int)> _bendRanges = []; // instrumentId → (up, down) bend range
    private CancellationTokenSource _delayCts = new();
    private long _noteSequence;
    private int _noteLogCount;

    // ------------------------------------------------------------------ IMidiOutput — sustain pedal / ordering

    /// <summary>
    /// Current CC values per <c>(trackId, controllerNumber)</c>. Populated by <see cref="SendCC"/>
    /// and read by <see cref="NoteOn"/> / <see cref="NoteOff"/> for region resolution and the
    /// sustain pedal.
    /// </summary>
    private readonly ConcurrentDictionary<(int trackId, int cc), byte> _ccState = [];

    /// <summary>
    /// Cached per-instrument CC number that drives sustain-pedal behaviour. Resolved from
    /// <see cref="ISfzInstrumentProvider.GetSustainCc"/> on first access.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _sustainCc = [];

    /// <summary>
    /// Notes whose NoteOff arrived while the sustain pedal was down, per track.
    /// <see cref="SendCC"/> replays their NoteOffs when the pedal is released.
    /// </summary>
    private readonly ConcurrentDictionary<int, List<(string instrumentId, int midiNote)>> _sustainedNotes = [];

    /// <summary>
    /// The most recently stopped note per track, used to detect slurred notes that start
    /// within <see cref="LegatoWindowMs"/> so the new voices can glide from the previous key.
    /// </summary>
    private readonly ConcurrentDictionary<int, LastStopped> _lastStoppedPerTrack = [];

    public IReadOnlySet<Articulation> GetSupportedArticulations(Track track)
        => _provider.GetArticulationMap(track.InstrumentId ?? string.Empty).SupportedArticulations;

    public (int Min, int Max)? GetKeyRange(string instrumentId)
        => _provider.GetKeyRange(instrumentId);

    public IReadOnlyList<DrumSound> GetDrumMapping(string instrumentId)
        => _provider.GetDrumMapping(instrumentId);

    public IReadOnlyDictionary<Articulation, int> GetKeyswitchMap(Track track)
        => _provider.GetArticulationMap(track.InstrumentId ?? string.Empty).Mappings;

    public IReadOnlyList<InstrumentParameter> GetParameters(string instrumentId)
        => _provider.GetCcParameters(instrumentId);

    public void NoteOn(int trackId, string instrumentId, int midiNote, float velocity, Articulation articulation = default, long durationTicks = 0)
    {
        ApplyKeyswitchIfPresent(instrumentId, articulation);
        var trackCc = BuildTrackCcState(trackId);

        var regions = ResolveAndCapRegions(instrumentId, midiNote, velocity, trackCc);

        // Apply `off_by` exclusions BEFORE starting any new voices — a group's new note
        // shouldn't instantly cut its own freshly-triggered regions. (Group 0 always means
        // "no group" per the SFZ spec, so never cut those.)
        foreach (var exclusiveGroup in regions.Select(r => r.EffectiveVoiceGroup.ExclusiveGroup).Where(g => g != 0).Distinct())
            StopVoicesByGroup(trackId, exclusiveGroup);

        // Portamento glide: only emit a glide offset when the new note is actually
        // slurred — articulation = Legato, a previous note's already-stopped note within
        // LegatoWindowMs on this track, and the new note sitting on a different MIDI key
        // (otherwise there's nothing to glide from / to).
        var glideSemitones = ComputeLegatoGlide(trackId, articulation, midiNote);

        var activeVoices = new List<ActiveVoice>(regions.Count);
        foreach (var region in regions)
        {
            var av = StartVoice(trackId, region, midiNote, velocity, glideSemitones);
            if (av != null) activeVoices.Add(av);
        }

        // Note polyphony masking: the lowest note_polyphony among the regions applies.
        // Without a limit, or when the new velocity is at least the previous note's, the
        // previous note on this key is stopped; otherwise both sets of voices are kept.
        activeVoices = ApplyNotePolyphonySelfMasking(trackId, midiNote, ref velocity, activeVoices, regions);

        // Sequence numbers go up by one per NoteOn, even across tracks and threads. Only the
        // scheduled auto note-off compares them, to tell apart notes that share a (trackId,
        // midiNote) key.
        var seq = System.Threading.Interlocked.Increment(ref _noteSequence);
        _activeNotes[(trackId, midiNote)] = new ActiveNote(activeVoices, velocity, Environment.TickCount64, Sequence: seq);

        ScheduleAutoNoteOffIfRequested(trackId, instrumentId, midiNote, durationTicks, seq);
    }

    private void ApplyKeyswitchIfPresent(string instrumentId, Articulation articulation)
    {
        var map = _provider.GetArticulationMap(instrumentId);
        if (Interlocked.Increment(ref _noteLogCount) <= 5)
            Log.Debug($"[SfzMidiOutput] ArticulationMap hasKS={map?.HasKeyswitches} default={map?.DefaultKeyswitch} art={articulation}");
        if (map is not { HasKeyswitches: true }) return;
        var ks = map.GetKeyswitch(articulation);
        if (Interlocked.Increment(ref _noteLogCount) <= 5)
            Log.Debug($"[SfzMidiOutput] SetKeyswitch ks={ks} for art={articulation}");
        // A negative keyswitch means the articulation has no mapping, so the current keyswitch is
        // left unchanged.
        if (ks >= 0) _provider.SetKeyswitch(instrumentId, ks);
    }

    private Dictionary<int, float>? BuildTrackCcState(int trackId)
    {
        Dictionary<int, float>? trackCc = null;
        foreach (var kv in _ccState)
        {
            // The result is null when the track has no recorded CC at all. Otherwise it holds each
            // CC on this track scaled to 0..1, for example 127 → 1.
            if (kv.Key.trackId != trackId) continue;
            trackCc ??= new Dictionary<int, float>();
            trackCc[kv.Key.cc] = kv.Value / 127f;
        }
        return trackCc;
    }

    private IReadOnlyList<ResolvedRegion> ResolveAndCapRegions(string instrumentId, int midiNote, float velocity, Dictionary<int, float>? trackCc)
    {
        var regions = _provider.ResolveRegions(instrumentId, midiNote, velocity, trackCc);
        if (regions.Count > MaxPolyphony)
        {
            if (Interlocked.Increment(ref _noteLogCount) <= 10)
                Log.Warn($"[SfzMidiOutput] {regions.Count} regions matched note={midiNote} — capping to {MaxPolyphony}");
            // Only the first MaxPolyphony regions, in the order the provider returned them, are
            // kept. The rest are dropped before any voice starts.
            regions = [.. regions.Take(MaxPolyphony)];
        }
        else if (regions.Count > 1)
        {
            if (Interlocked.Increment(ref _noteLogCount) <= 10)
                Log.Debug($"[SfzMidiOutput] {regions.Count} regions matched note={midiNote}: {string.Join(", ", regions.Select(r => Path.GetFileName(r.SamplePath)))}");
        }

        if (regions.Count == 0 && Interlocked.Increment(ref _noteLogCount) <= 10)
            Log.Warn($"[SfzMidiOutput] NoteOn: no regions resolved for instrument='{instrumentId}' note={midiNote} vel={velocity:F2}");
        return regions;
    }

    private float ComputeLegatoGlide(int trackId, Articulation articulation, int midiNote)
    {
        if (articulation != Articulation.Legato) return 0f;
        if (!_lastStoppedPerTrack.TryGetValue(trackId, out var last)) return 0f;
        if (Environment.TickCount64 - last.AtMs > LegatoWindowMs) return 0f;
        if (last.MidiNote == midiNote) return 0f; // nothing to glide between (same key)
        // The glide is measured from the old key to the new one. For example, last note 60 and new
        // note 62 gives -2.
        return last.MidiNote - midiNote; // +semitones up, -down
    }

    /// <summary>
    /// Per-region velocity additive:
    /// out_dB = region.Volume + region.AmpVeltrack/100 × 40 × log10(velocity).
    /// velocity ≥ 1 → log10 ≥ 0 → louder than base.
    /// velocity &lt; 1 → log10 &lt; 0 → quieter than base.
    ///
    /// When the region carries a <see cref="ResolvedRegion.VelocityCurve"/>, the curve's
    /// gain at the incoming velocity (linearly interpolated) is used instead, as
    /// AmpVeltrack/100 × 20 × log10(gain).
    /// </summary>
    private static float ComputeVoiceVolumeDb(ResolvedRegion region, float velocity)
    {
        // A velocity of (near) zero is a NoteOn at silence — return the -144 dB floor so
        // the voice is skipped instead of taking up a polyphony slot.
        if (velocity <= 0.001f) return -144f;

        var curve = region.VelocityCurve;
        if (curve != null)
        {
            var curveDb = InterpolateVelocityCurve(curve, velocity);
            // A gain that is zero, negative or NaN can't be put through log10. The negated
            // comparison sends all of these to the -144 dB floor, which the caller skips.
            if (!(curveDb > 1e-5f)) return -144f;
            return region.Volume + region.AmpVeltrack / 100f * 20f * MathF.Log10(curveDb);
        }
        // For example, velocity 0.5 with AmpVeltrack 100 gives 40 × log10(0.5) ≈ -12 dB added to
        // region.Volume.
        return region.Volume + region.AmpVeltrack / 100f * 40f * MathF.Log10(velocity);
    }

    /// <summary>
    /// Per-note <see cref="SampleFilter"/> assembly. Applies the keytracking /
    /// veltracking additive cents offset to filter 1's cutoff and forwards the
    /// slot-2 fields straight through.
    /// </summary>
    private static SampleFilter BuildSampleFilter(ResolvedRegion region, int midiNote, float velocity)
    {
        var f1 = region.EffectiveFilter;
        var cutoff1 = f1.CutoffHz;
        if (cutoff1 > 0)
        {
            // Keytrack and Veltrack are in cents. For example, Keytrack 100 with a note 12 keys
            // above Keycenter gives +1200 cents, which doubles the cutoff. A cutoff of 0 or less
            // is passed through without change.
            var cents = f1.Keytrack * (midiNote - f1.Keycenter) + f1.Veltrack * velocity;
            if (cents != 0f) cutoff1 *= MathF.Pow(2f, cents / 1200f);
        }
        var f2 = region.EffectiveFilter2;
        return new SampleFilter
        {
            Type = (int)f1.Type, CutoffHz = cutoff1, ResonanceDb = f1.ResonanceDb,
            Type2 = (int)f2.Type, CutoffHz2 = f2.CutoffHz, ResonanceDb2 = f2.ResonanceDb
        };
    }

    private static SampleEq BuildSampleEq(ResolvedRegion region)
    {
        var eq = region.EffectiveEq;
        return new SampleEq
        {
            Band1 = new Vst3.EqBand { Freq = eq.Band1.Freq, Bw = eq.Band1.Bw, Gain = eq.Band1.Gain },
            Band2 = new Vst3.EqBand { Freq = eq.Band2.Freq, Bw = eq.Band2.Bw, Gain = eq.Band2.Gain },
            Band3 = new Vst3.EqBand { Freq = eq.Band3.Freq, Bw = eq.Band3.Bw, Gain = eq.Band3.Gain }
        };
    }

    private ActiveVoice? StartVoice(int trackId, ResolvedRegion region, int midiNote, float velocity, float glideSemitones)
    {
        // Region pan is in the range -100..100, and here it is scaled to -1..1.
        var pan  = region.Pan / 100f;

        var vel2DbRaw = ComputeVoiceVolumeDb(region, velocity);
        var volume    = DbToLinear(vel2DbRaw);

        // Skip voices that would render at effectively zero gain (below -60 dB) — no
        // audible output, but they would still take up polyphony slots.
        if (volume < 0.001f)
        {
            if (Interlocked.Increment(ref _noteLogCount) <= 10)
                Log.Debug($"[SfzMidiOutput] Skipping near-silent sample='{Path.GetFileName(region.SamplePath)}' vol={volume:F4}");
            return null;
        }

        var releaseS = region.AmpegRelease;
        if (Interlocked.Increment(ref _noteLogCount) <= 20)
            Log.Debug($"[SfzMidiOutput] NoteOn: note={midiNote} sample='{Path.GetFileName(region.SamplePath)}' " +
                      $"inVel={velocity:F3} regionVol={region.Volume:F1}dB velGain={(velocity > 0.001f ? region.AmpVeltrack / 100f * 40f * MathF.Log10(velocity) : -144f):F1}dB totalVol={vel2DbRaw:F1}dB linear={volume:F3} " +
                      $"avt={region.AmpVeltrack} pan={pan:F2} release={releaseS:F3}");

        // Compute effective offset (random offset added on top of base offset).
        var effectiveOffset = region.Offset;
        if (region.OffsetRandom > 0)
            effectiveOffset += Random.Shared.Next(region.OffsetRandom + 1);

        var effectiveDelay = region.Delay;
        if (region.DelayRandom > 0)
            effectiveDelay += (float)(Random.Shared.NextDouble() * region.DelayRandom);

        var mix = new SampleMix
        {
            PitchKeyCenter = region.PitchKeyCenter,
            Velocity       = 1f, // velocity already baked in via Volume
            Pan            = pan,
            Volume         = volume,
            SampleOffset   = effectiveOffset,
            SampleEnd      = region.End,
            TuneCents      = region.PitchCents,
            Width          = region.Width,
            GlideFromSemitones = glideSemitones
        };

        var envelope = new SampleEnvelope
        {
            ReleaseSeconds   = releaseS,
            HoldSeconds      = region.AmpegHold,
            ReleaseShape     = region.AmpegReleaseShape
        };

        var loop = new SampleLoop
        {
            Mode  = (int)region.LoopMode,
            Start = region.LoopStart,
            End   = region.LoopEnd
        };

        var filter = BuildSampleFilter(region, midiNote, velocity);
        var eq = BuildSampleEq(region);
        var voiceGroup = region.EffectiveVoiceGroup;
        var voice = new ActiveVoice(region.SamplePath, voiceGroup.OffBy, voiceGroup.OffMode, voiceGroup.OffTime);

        // Schedule voice play after effective delay if needed.
        if (effectiveDelay > 0f)
        {
            // The delay is cut to whole milliseconds. For example, 0.0125 s becomes 12 ms.
            var delayMs   = (int)(effectiveDelay * 1000f);
            var capturedMix      = mix;
            var capturedEnvelope = envelope;
            var capturedLoop     = loop;
            var capturedFilter   = filter;
            var capturedEq       = eq;
            var capturedPath     = region.SamplePath;
            // The delayed play is cancelled by WarmUp through _delayCts. NoteOn stores the
            // returned ActiveVoice without waiting for the delay; once the delay has run out, the
            // voice plays only if its note still holds it, so a note released (or cut) during the
            // delay starts nothing that no NoteOff would stop.
            Task.Delay(delayMs, _delayCts.Token).ContinueWith(_ =>
            {
                if (!_activeNotes.TryGetValue((trackId, midiNote), out var note) || !note.Voices.Any(v => ReferenceEquals(v, voice))) return;
                PlayDelayed(new DelayedPlayArgs(trackId, capturedPath, midiNote, capturedMix, capturedEnvelope, capturedLoop, capturedFilter, capturedEq));
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }
        else
        {
            // Play takes these structs by ref, so they are passed as locals. The delayed path
            // copies them into DelayedPlayArgs, and PlayDelayed copies them back out.
            _player.Play(trackId, region.SamplePath, midiNote, ref mix, ref envelope, ref loop, ref filter, ref eq);
        }
        return voice;
    }

    /// <summary>
    /// Applies note polyphony masking for the lowest <see cref="ResolvedRegion.NotePolyphony"/>
    /// among the resolved regions. When a previous note on the same key is still active and
    /// there is no limit, or the new note's velocity is at least the previous note's, the
    /// previous note's voices are stopped; otherwise the previous voices are kept alongside
    /// the new ones.
    /// </summary>
    private List<ActiveVoice> ApplyNotePolyphonySelfMasking(
        int trackId, int midiNote, ref float velocity, List<ActiveVoice> activeVoices, IReadOnlyList<ResolvedRegion> regions)
    {
        int? notePoly = regions.Where(r => r.NotePolyphony.HasValue).Select(r => r.NotePolyphony!.Value).DefaultIfEmpty(0).Min();
        if (notePoly == 0) notePoly = null; // 0 means no limit

        // TryRemove takes the previous note out of the dictionary in every branch. The caller then
        // stores a fresh ActiveNote, which holds either just the new voices or both lists.
        if (!_activeNotes.TryRemove((trackId, midiNote), out var previous))
            return activeVoices; // first instance of this key — no masking

        if (notePoly == null || velocity >= previous.Velocity)
        {
            // No masking cap, OR new note's velocity ≥ previous note: stop the previous
            // voice and let the new voices take the slot.
            foreach (var stale in previous.Voices)
                _player.Stop(trackId, stale.Path, midiNote, fadeSeconds: 0f);
            return activeVoices;
        }

        // velocity is below the previous note's: the previous note's tail continues
        // alongside the new voices, so combine the lists.
        var combined = new List<ActiveVoice>(previous.Voices.Count + activeVoices.Count);
        combined.AddRange(previous.Voices);
        combined.AddRange(activeVoices);
        // When the lists are combined, the stored velocity stays at the louder of the two notes.
        // This makes the next re-trigger compare against the previous loud note, and makes release
        // regions use that velocity.
        velocity = Math.Max(velocity, previous.Velocity);
        return combined;
    }

    private void ScheduleAutoNoteOffIfRequested(int trackId, string instrumentId, int midiNote, long durationTicks, long sequence)
    {
        if (durationTicks <= 0) return;
        var delayMs = _timing.TicksToMs(durationTicks);
        var ct = _delayCts.Token;
        Task.Delay(delayMs, ct).ContinueWith(_ =>
        {
            // Cancelling the token only stops pending delays. A continuation that was already
            // running is skipped here instead, so an auto note-off from a previous play attempt
            // can't fire after WarmUp.
            if (ct.IsCancellationRequested) return;
            // The sequence check makes this note-off act only on the exact NoteOn that scheduled
            // it. If the same key was re-triggered, its newer ActiveNote has a different Sequence
            // and is left alone.
            if (!_activeNotes.TryGetValue((trackId, midiNote), out var note) || note.Sequence != sequence) return;
            NoteOff(trackId, instrumentId, midiNote);
        }, TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    public void NoteOff(int trackId, string instrumentId, int midiNote)
    {
        // Sustain pedal: if the instrument's sustain CC is currently ≥ 64, the note is held
        // past its logical release. Suppress the release and remember the note; SendCC
        // replays the NoteOff when the pedal drops back below the threshold.
        var sustainCc = _sustainCc.GetOrAdd(instrumentId, id => _provider.GetSustainCc(id));
        // The pedal counts as down at 64 and above, the usual MIDI on/off split. SendCC uses the
        // matching test, below 64, to release it.
        if (_ccState.TryGetValue((trackId, sustainCc), out var pedal) && pedal >= 64)
        {
            var pending = _sustainedNotes.GetOrAdd(trackId, _ => []);
            // The list is locked because NoteOff and SendCC can touch the same track's list from
            // different threads.
            lock (pending) pending.Add((instrumentId, midiNote));
            return;
        }

        var velocity = 0f;
        var heldMs = 0f;
        // If no note is stored for this key, velocity stays at 0 and no release regions are
        // triggered. The last-stopped record is still updated for legato.
        if (_activeNotes.TryRemove((trackId, midiNote), out var note))
        {
            Log.Debug($"[SfzMidiOutput] NoteOff: note={midiNote} stopping {note.Voices.Count} sample(s): {string.Join(", ", note.Voices.Select(v => Path.GetFileName(v.Path)))}");
            foreach (var av in note.Voices)
                _player.Stop(trackId, av.Path, midiNote, fadeSeconds: 0f);
            // Release-trigger regions use the note's original NoteOn velocity, not the
            // NoteOff velocity.
            velocity = note.Velocity;
            heldMs   = Environment.TickCount64 - note.StartedAtTicks;
        }
        else
        {
            Log.Debug($"[SfzMidiOutput] NoteOff: note={midiNote} — no active samples found in cache (trackId={trackId})");
        }

        // This is recorded even when the note was not found, so a legato note that follows can
        // still glide from this key.
        _lastStoppedPerTrack[trackId] = new LastStopped(MidiNote: midiNote, AtMs: Environment.TickCount64);

        if (velocity > 0f)
        {
            var heldSec    = heldMs / 1000f;
            var noteOffCc  = BuildTrackCcState(trackId);
            var releaseRegions = _provider.ResolveReleaseRegions(instrumentId, midiNote, velocity, noteOffCc);
            foreach (var region in releaseRegions)
            {
                var rtDb = region.Volume;
                // RtDecay lowers the release sample by this many dB per second the note was held.
                // For example, 3 dB/s held for 2 s gives -6 dB.
                if (region.RtDecay > 0f) rtDb -= region.RtDecay * heldSec;
                // This uses the same 40 × log10 velocity law as ComputeVoiceVolumeDb, applied with
                // the NoteOn velocity.
                if (region.AmpVeltrack != 0f) rtDb += region.AmpVeltrack / 100f * 40f * MathF.Log10(velocity);
                var volume = DbToLinear(rtDb);
                if (volume < 0.001f) continue;

                var mix = new SampleMix
                {
                    PitchKeyCenter = region.PitchKeyCenter,
                    Velocity       = 1f,
                    Pan            = region.Pan / 100f,
                    Volume         = volume,
                    Width          = 100f
                };
                var envelope = new SampleEnvelope { ReleaseSeconds = region.AmpegRelease };
                var loop     = new SampleLoop { Mode = (int)region.LoopMode, Start = region.LoopStart, End = region.LoopEnd };
                // Release samples play with the default filter and a bypassed EQ, not the region's
                // own filter and EQ.
                var passFilter = default(SampleFilter);
                var passEq = SampleEq.Bypassed;
                _player.Play(trackId, region.SamplePath, midiNote, ref mix, ref envelope, ref loop, ref passFilter, ref passEq);
            }
        }
    }

    public void SendCC(int trackId, string instrumentId, byte controller, byte value)
    {
        // Every CC is recorded, including expression and sustain. NoteOn and NoteOff build their
        // region CC state from these values.
        _ccState[(trackId, controller)] = value;

        // CC2 and CC11 set the track's expression scalar on the player.
        if (controller is 2 or 11)
        {
            var scalar = value / 127f;
            Log.Debug($"[SfzMidiOutput] Expression: trackId={trackId} cc={controller} value={value} scalar={scalar:F3}");
            _player.SetExpression(trackId, scalar);
        }

        // Sustain-pedal release. If this CC is the instrument's sustain CC and it dropped
        // below the threshold, replay the NoteOff for every note we deferred.
        var sustainCc = _sustainCc.GetOrAdd(instrumentId, id => _provider.GetSustainCc(id));
        if (controller == sustainCc && value < 64)
        {
            // Take the pedal-deferred note list out in one swap so a re-pressed pedal
            // mid-drain only adds to a new list and can't double-trigger these NoteOffs.
            if (_sustainedNotes.TryRemove(trackId, out var pending))
            {
                List<(string instrumentId, int midiNote)> snapshot;
                // Only the snapshot is iterated. NoteOff can re-add to a fresh list if the pedal
                // goes down again, so the list must not be changed while being iterated.
                lock (pending) snapshot = [.. pending];
                foreach (var (pendingInstrument, pendingNote) in snapshot)
                    NoteOff(trackId, pendingInstrument, pendingNote);
            }
        }
    }

    public void PitchBend(int trackId, string instrumentId, short value)
    {
        // Look up the bend range for this instrument.
        var (up, down) = _bendRanges.GetOrAdd(instrumentId, id => _provider.GetBendRange(id));
        // Positive values scale by 8191 and negative ones by 8192, so both ends of the signed
        // 14-bit range reach the full bend. For example, +8191 with up = 200 gives 200 and -8192
        // with down = 200 gives -200. The result is divided by 1200 below, so the range is applied
        // as cents.
        var semitones  = value >= 0 ? value / 8191f * up : value / 8192f * -down;
        // The ratio is 2^(cents/1200). For example, +200 gives 2^(1/6) ≈ 1.122 and -200 gives ≈
        // 0.891.
        var ratio      = MathF.Pow(2f, semitones / 1200f);
        _player.SetPitchBend(trackId, ratio);
    }

    // ------------------------------------------------------------------ Pre-warm

    // Resolves regions for every note event in the schedule, grouped by instrument and
    // processed in parallel, and preloads each distinct sample path once so playback
    // doesn't hit the disk per note.
    //
    // Must be called BEFORE the sequencer starts playing.
    public void WarmUp(IReadOnlyList<ScheduledEvent> events)
    {
        // Reset per-section counters so diagnostics are clear per-play-attempt.
        Interlocked.Exchange(ref _noteLogCount, 0);
        // Cancel any pending delayed plays and auto note-offs left over from the previous
        // play attempt before clearing the state.
        _delayCts.Cancel();
        // The old source is cancelled before it is disposed. Continuations that already captured
        // its token see it as cancelled and return.
        _delayCts.Dispose();
        _delayCts = new CancellationTokenSource();
        _ccState.Clear();
        _sustainedNotes.Clear();
        _lastStoppedPerTrack.Clear();

        var instrumentGroups = events
            .Where(e => e.Event is MidiEvent.Note && !string.IsNullOrEmpty(e.Track.InstrumentId))
            .GroupBy(e => e.Track.InstrumentId!);

        var seen = new ConcurrentDictionary<string, byte>();
        // Instruments are handled in parallel, but each group stays on one thread. SetKeyswitch
        // followed by ResolveRegions for the same instrument is therefore never interleaved with
        // another note of that instrument.
        Parallel.ForEach(instrumentGroups, (instrumentGroup) =>
        {
            foreach (var se in instrumentGroup)
            {
                if (se.Event is not MidiEvent.Note noteEvent) continue;

                // Apply the note's keyswitch before resolving so the regions match its
                // articulation.
                var artMap = _provider.GetArticulationMap(instrumentGroup.Key);
                if (artMap is { HasKeyswitches: true })
                {
                    var ks = artMap.GetKeyswitch(noteEvent.Articulation);
                    if (ks >= 0) _provider.SetKeyswitch(instrumentGroup.Key, ks);
                }

                // Regions are resolved without CC state, so regions that depend on CC values at
                // play time may not be preloaded.
                var regions = _provider.ResolveRegions(instrumentGroup.Key, noteEvent.MidiNote, noteEvent.Velocity, null);
                foreach (var r in regions)
                {
                    // TryAdd makes sure each sample path is preloaded once, even when several
                    // instruments share it across threads.
                    if (seen.TryAdd(r.SamplePath, 0))
                        _player.Preload(r.SamplePath);
                }
            }
        });

        if (seen.Count > 0)
            Log.Debug($"[SfzMidiOutput] WarmUp: preloaded {seen.Count} sample(s)");
    }

    /// <summary>
    /// 0 dB is short-circuited to exactly 1. Otherwise this is 10^(dB/20). For example, -6 dB ≈
    /// 0.501 and -60 dB = 0.001.
    /// </summary>
    private static float DbToLinear(float db) => db == 0f ? 1f : MathF.Pow(10f, db / 20f);

    // Interpolate a 128-point velocity curve at `velocity` (0..1). Velocity 0 sits at
    // x=0, velocity 1 at x=127. Points BETWEEN curve entries are linearly interpolated;
    // below the first entry the curve starts at 0 (or the x=0 entry), and above the last
    // entry it runs towards 1 (or the x=127 entry).
    private static float InterpolateVelocityCurve(IReadOnlyList<(int vel, float db)> curve, float velocity)
    {
        // Velocity 0..1 is mapped onto the curve's 0..127 x-axis. For example, 0.5 gives 63.5.
        var target = velocity * 127f;
        float firstY = 0f, lastY = 1f;
        if (curve.Count > 0 && curve[0].vel == 0) firstY = curve[0].db;
        if (curve.Count > 0 && curve[^1].vel == 127) lastY = curve[^1].db;
        int prevX = 0; float prevY = firstY;
        foreach (var (vel, db) in curve)
        {
            // An x=0 entry only resets the starting anchor. It never ends the search, so a target
            // of 0 falls through to the next entry.
            if (vel == 0) { prevX = 0; prevY = db; continue; } // ensure we anchor at x=0
            if (target <= vel)
            {
                // A repeated x value gives t = 0 to avoid dividing by zero, so the earlier entry's
                // y is returned.
                var t = vel == prevX ? 0f : ((target - prevX) / (vel - prevX));
                return prevY + t * (db - prevY);
            }
            prevX = vel; prevY = db;
        }
        // If the target lies past the last entry, it is interpolated towards lastY at x=127. For
        // example, last entry (100, 0.8) with target 113.5 and lastY 1 gives 0.9.
        if (prevX < 127)
        {
            var t = (target - prevX) / (127f - prevX);
            return prevY + t * (lastY - prevY);
        }
        return prevY;
    }

    private void PlayDelayed(DelayedPlayArgs a)
    {
        var mix    = a.Mix;
        var env    = a.Envelope;
        var loop   = a.Loop;
        var filter = a.Filter;
        var eq     = a.Eq;
        _player.Play(a.TrackId, a.SamplePath, a.MidiNote, ref mix, ref env, ref loop, ref filter, ref eq);
    }

    // SFZ spec: stop voices in this track whose off_by matches triggerGroup.
    // Respects each stopped voice's own off_mode and off_time.
    private void StopVoicesByGroup(int trackId, int triggerGroup)
    {
        // Keys are copied first because matching entries are removed or replaced while the loop
        // runs.
        foreach (var key in _activeNotes.Keys.ToArray())
        {
            if (key.trackId != trackId) continue;
            if (!_activeNotes.TryGetValue(key, out var note)) continue;

            var victims = note.Voices.Where(v => v.OffBy == triggerGroup).ToList();
            if (victims.Count == 0) continue;

            foreach (var voice in victims)
            {
                var releaseSec = voice.OffMode switch
                {
                    OffMode.Fast   => -1f,
                    OffMode.Normal => 0f,
                    OffMode.Time   => voice.OffTime, // release for off_time seconds
                    _              => 0f
                };
                _player.Stop(trackId, voice.Path, key.midiNote, releaseSec);
            }

            var kept = note.Voices.Where(v => v.OffBy != triggerGroup).ToList();
            if (kept.Count == 0)
                _activeNotes.TryRemove(key, out _);
            else
                _activeNotes[key] = note with { Voices = kept };
        }
    }

    private record ActiveVoice(string Path, int OffBy, OffMode OffMode, float OffTime);

    private record ActiveNote(List<ActiveVoice> Voices, float Velocity, long StartedAtTicks, long Sequence);

    /// <summary>Last note stopped on a track. Used to detect slurred notes for the legato glide.</summary>
    private record struct LastStopped(int MidiNote, long AtMs);

    private record struct DelayedPlayArgs(int TrackId, string SamplePath, int MidiNote, SampleMix Mix, SampleEnvelope Envelope, SampleLoop Loop, SampleFilter Filter, SampleEq Eq);
}
