/*
 * Turns loaded SFZ files into ready-to-play region descriptions for note-on and release events,
 * and answers instrument queries such as key range, bend range, sustain CC, drum mapping, CC
 * parameters and articulation map. Each public method first maps an instrument id to a file path
 * through the cache and gets the parsed file with GetOrParse. Most methods then walk the
 * group/header pairs from BuildGroupPairs, reading each opcode from the region first, then the
 * group, then the header, and finally a default. Note-on resolution keeps state between calls: the
 * active keyswitch per instrument and a round-robin counter per instrument and note. An instrument
 * must be loaded with LoadInstrument before queries return anything but empty results or defaults.
 */
using System.Collections.Concurrent;
using Tortarix.Audio.Sfz.Cache;
using Tortarix.Audio.Sfz.Opcodes;
using Tortarix.Audio.Sfz.Resolution;
using Tortarix.Audio.Sfz.Instruments;
using Tortarix.Core;
using Tortarix.FileFormats.Sfz;
using Tortarix.FileFormats.Sfz.DTO;
using Tortarix.Sequencer.Midi;

namespace Tortarix.Audio.Sfz;

/// <summary>
/// Implementación de ISfzInstrumentProvider basada en un caché de archivos SFZ parseados.
/// </summary>
public sealed class SfzInstrumentProvider : ISfzInstrumentProvider
{
    /// <summary>
    /// Maps instrument ids to SFZ paths and parsed files. Every query goes through TryGetPath and
    /// then GetOrParse on this cache.
    /// </summary>
    private readonly SfzFileCache _cache = new();
    /// <summary>
    /// Stores the articulation map built for each instrument id, so GetArticulationMap parses and
    /// builds it only once per id.
    /// </summary>
    private readonly ConcurrentDictionary<string, ArticulationMap> _articulationMaps = new();
    /// <summary>
    /// Holds the active keyswitch per instrument. ResolveRegions both updates it, when a keyswitch
    /// note is played, and reads it; SetKeyswitch writes it directly.
    /// </summary>
    private readonly SfzKeyswitchManager _keyswitchManager = new();
    /// <summary>
    /// Next round-robin turn per (instrument id, MIDI note) pair. ResolveRegions reads it at the
    /// start and advances it only after a region has matched.
    /// </summary>
    private readonly ConcurrentDictionary<(string id, int note), int> _roundRobinCounters = new();

    /// <summary>
    /// Counts unknown-id lookups in ResolveRegions so that only the first five are logged.
    /// Interlocked access keeps the count right across threads, and the count is never reset.
    /// </summary>
    private int _resolveLogCount;

    /// <summary>
    /// Resuelve regiones de release (trigger=release / release_key) para una nota.
    /// </summary>
    public IReadOnlyList<ResolvedRegion> ResolveReleaseRegions(
        string instrumentId, int midiNote, float velocity,
        IReadOnlyDictionary<int, float>? liveCcState = null)
    {
        // An unknown id gives an empty list here without logging, unlike ResolveRegions.
        if (!_cache.TryGetPath(instrumentId, out var sfzPath))
        {
            return [];
        }

        var parsed = _cache.GetOrParse(sfzPath);
        var sfzDir = Path.GetDirectoryName(sfzPath);
        // Each pair carries the header directives, which may be null and are checked before every
        // header lookup, together with the group and its index.
        var groupPairs = SfzFileCache.BuildGroupPairs(parsed);
        var results = new List<ResolvedRegion>();

        // Merges the control section's CC defaults with the live CC values in the same way
        // ResolveRegions does, so CC-dependent matching and opcode values agree between note-on
        // and release.
        var mergedCcState = SfzFileCache.MergeCcState(parsed.Control?.CcDefaults, liveCcState);

        // Release regions are chosen only by RegionMatches with forRelease set. Keyswitch,
        // random_range and round-robin checks are not applied on this path, and the round-robin
        // counter is left untouched.
        foreach (var (headerDirectives, group, _) in groupPairs)
        {
            foreach (var region in group.Regions)
            {
                // A region without a sample has nothing to play, so it is skipped.
                if (region.Sample is null)
                {
                    continue;
                }

                if (!SfzRegionMatcher.RegionMatches(region, group, headerDirectives,
                    midiNote, velocity, mergedCcState, forRelease: true))
                {
                    continue;
                }

                // A group's default path takes precedence over the control section's default path
                // when building the sample file path.
                var effectiveDefaultPath = group.DefaultPath ?? parsed.Control?.DefaultPath;
                var resolvedSamplePath = SfzFileCache.ResolveSamplePath(sfzDir, effectiveDefaultPath, region.Sample);

                // Here all three volume terms are read through the full region, group and header
                // cascade. ResolveRegions reads global_volume directly from the group and
                // master_volume directly from the header instead.
                var volume = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Volume)
                            + SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.GlobalVolume)
                            + SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.MasterVolume);
                var pan = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Pan);
                // A release of 0.02 s is used when no level sets one. The main path below uses the
                // same default.
                var release = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.AmpegRelease, 0.02f);
                var rtDecay = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.RtDecay);
                var offset = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Offset);
                // Velocity tracking defaults to 100 when no level sets it.
                var amp = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.AmpVeltrack, 100f);

                // Falls back to the played note, so a region without pitch_keycenter at any level
                // plays at the sample's own pitch; for example, note 64 gets keycenter 64.
                var pitchKeycenter = SfzOpcodeReader.GetInt(region, OpCodeType.PitchKeyCenter)
                                    ?? SfzOpcodeReader.GetInt(group, OpCodeType.PitchKeyCenter)
                                    ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.PitchKeyCenter) : null)
                                    ?? midiNote;
                var regionLoopMode = SfzOpcodeReader.GetLoopMode(region.Opcodes);
                var groupLoopMode = SfzOpcodeReader.GetLoopMode(group.Opcodes);
                // Without a loop mode at any level this path always uses NoLoop. The note-on path
                // instead falls back to a continuous loop when loop points are present.
                var effectiveLoopMode = regionLoopMode ?? groupLoopMode
                    ?? (headerDirectives is not null ? SfzOpcodeReader.GetLoopMode(headerDirectives) : null)
                    ?? LoopMode.NoLoop;
                // Loop points are read from the region and the group only. The header is not
                // consulted, and -1 marks a point as unset.
                var loopStartFromRegion = SfzOpcodeReader.GetInt(region, OpCodeType.LoopStart)
                                          ?? SfzOpcodeReader.GetInt(group, OpCodeType.LoopStart)
                                          ?? -1;
                var loopEndFromRegion = SfzOpcodeReader.GetInt(region, OpCodeType.LoopEnd)
                                        ?? SfzOpcodeReader.GetInt(group, OpCodeType.LoopEnd)
                                        ?? -1;

                // Release voices carry only the basic playback fields. The sample offset is cast
                // to an integer, which truncates any fraction.
                results.Add(new ResolvedRegion(
                    resolvedSamplePath, pan, volume, pitchKeycenter, release, effectiveLoopMode, loopStartFromRegion, loopEndFromRegion, amp,
                    Offset: (int)offset, RtDecay: rtDecay));
            }
        }

        return results;
    }

    /// <summary>
    /// Resuelve regiones que cubren una nota MIDI y nivel de velocity.
    /// </summary>
    public IReadOnlyList<ResolvedRegion> ResolveRegions(
        string instrumentId, int midiNote, float velocity,
        IReadOnlyDictionary<int, float>? liveCcState = null)
    {
        // Unknown ids produce an empty result. A warning is logged only while the shared miss
        // count stays at five or less.
        if (!_cache.TryGetPath(instrumentId, out var sfzPath))
        {
            if (Interlocked.Increment(ref _resolveLogCount) <= 5)
            {
                // Shows up to five known ids to help spot a mistyped or unloaded instrument id.
                Logger.Warn($"[SfzProvider] Unknown instrumentId='{instrumentId}' — known IDs: {string.Join(", ", _cache.InstrumentIds.Take(5))}");
            }

            return [];
        }

        var parsed = _cache.GetOrParse(sfzPath);

        // Verificar si la nota activa un keyswitch
        if (_keyswitchManager.TryHandleKeyswitch(instrumentId, parsed, midiNote))
        {
            // Era una nota de keyswitch, no iniciar ningún sample
            return [];
        }

        // The SFZ file's directory is the base for resolving relative sample paths.
        var sfzDir = Path.GetDirectoryName(sfzPath);

        // Read after keyswitch handling, so the current keyswitch already reflects any change made
        // earlier by SetKeyswitch or by a previous keyswitch note.
        var currentKeyswitch = _keyswitchManager.GetCurrentKeyswitch(instrumentId, parsed);

        // Combinar defaults de c4= con el estado live de CC (prioridad a live).
        var mergedCcState = SfzFileCache.MergeCcState(parsed.Control?.CcDefaults, liveCcState);

        // Groups are visited in the order BuildGroupPairs yields them, and the results list
        // follows that order.
        var groupPairs = SfzFileCache.BuildGroupPairs(parsed);

        // Round-robin counter
        var rrKey = (instrumentId, midiNote);
        // A note played for the first time starts at turn 0.
        var rrCount = _roundRobinCounters.GetValueOrDefault(rrKey, 0);

        var results = new List<ResolvedRegion>();
        // Controls whether the round-robin counter advances once all groups have been processed.
        var anyMatched = false;

        // Generar un nivel random compartido: todas las regiones de esta nota
        // usan el mismo valor random.
        var sharedRandom = Random.Shared.NextSingle();

        // Group-level filters come first, so a group that fails the keyswitch or random_range
        // check is skipped without looking at its regions.
        foreach (var (headerDirectives, group, headerGroupIndex) in groupPairs)
        {
            // Verificar keyswitch de toda la grupa antes de iterar regiones
            if (!SfzKeyswitchManager.KeyswitchMatches(group, headerDirectives, currentKeyswitch))
            {
                continue;
            }

            // Verificar random_range del grupo completo
            if (!SfzCrossfadeCalculator.RandomRangeMatches(group.Opcodes, headerDirectives, sharedRandom))
            {
                continue;
            }

            // seq_length is read from the group only, and the turn index is 1-based. With
            // seq_length 3 and a counter of 4, the turn is 4 % 3 + 1 = 2. A value of 0 disables
            // the round-robin check for the whole group.
            var groupRrSeqNumber = SfzOpcodeReader.GetInt(group, OpCodeType.SeqLength) ?? 0;
            var groupRrSeqIndex = groupRrSeqNumber > 0 ? (rrCount % groupRrSeqNumber) + 1 : 0;

            foreach (var region in group.Regions)
            {
                if (region.Sample is null)
                {
                    continue;
                }

                if (!SfzRegionMatcher.RegionMatches(region, group, headerDirectives,
                    midiNote, velocity, mergedCcState, forRelease: false))
                {
                    continue;
                }

                // Verificar random_range de la región
                if (!SfzCrossfadeCalculator.RandomRangeMatches(region.Opcodes, null, sharedRandom))
                {
                    continue;
                }

                // Posición de round-robin de la región (o del grupo): la región
                // solo toca en el turno que le corresponde.
                if (groupRrSeqIndex > 0)
                {
                    // A region with no seq_position at region or group level counts as position 1,
                    // so it plays only on the first turn of each cycle.
                    var regionSeqPosition = SfzOpcodeReader.GetInt(region, OpCodeType.SeqPosition)
                                            ?? SfzOpcodeReader.GetInt(group, OpCodeType.SeqPosition)
                                            ?? 1;
                    if (regionSeqPosition != groupRrSeqIndex)
                    {
                        continue; // la región no toca en este turno, pero no skipear el grupo
                    }
                }

                // Set before the crossfade gains are checked, so a region later dropped for zero
                // gain still makes the round-robin counter advance.
                anyMatched = true;

                var effectiveDefaultPath = group.DefaultPath ?? parsed.Control?.DefaultPath;
                var resolvedSamplePath = SfzFileCache.ResolveSamplePath(sfzDir, effectiveDefaultPath, region.Sample);

                // The group lookup here uses the group's opcode list. Loop points still stop at
                // the group level and default to -1.
                var loopStartFromRegion = SfzOpcodeReader.GetInt(region, OpCodeType.LoopStart)
                                          ?? SfzOpcodeReader.GetInt(group.Opcodes, OpCodeType.LoopStart)
                                          ?? -1;
                var loopEndFromRegion = SfzOpcodeReader.GetInt(region, OpCodeType.LoopEnd)
                                        ?? SfzOpcodeReader.GetInt(group.Opcodes, OpCodeType.LoopEnd)
                                        ?? -1;

                // Sums the cascaded volume with global_volume taken from the group's own opcodes
                // and master_volume taken from the header, using 0 dB when there is no header.
                var volume = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Volume)
                            + SfzOpcodeReader.GetFloatDirect(group.Opcodes, OpCodeType.GlobalVolume)
                            + (headerDirectives is not null
                                ? SfzOpcodeReader.GetFloatDirect(headerDirectives, OpCodeType.MasterVolume) : 0f);

                // Amplitude is a percentage converted to decibels. For example, 50 adds
                // 20·log10(0.5) ≈ -6.02 dB. Values of 0 or less, and 100 or more, leave the volume
                // unchanged rather than muting or boosting it.
                var amount = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Amplitude, 100f);
                if (amount > 0f && amount < 100f)
                {
                    volume += 20f * MathF.Log10(amount / 100f);
                }

                // A CC crossfade gain of zero or less drops the region entirely. A partial gain is
                // added in decibels; for example, 0.25 adds about -12.04 dB.
                var xfGain = SfzCrossfadeCalculator.ComputeCrossfadeGain(region.Opcodes, group.Opcodes, headerDirectives, mergedCcState);
                if (xfGain <= 0f)
                {
                    continue;
                }

                if (xfGain < 1f)
                {
                    volume += 20f * MathF.Log10(xfGain);
                }

                // amp_random lowers the volume by the shared random value times its setting. For
                // example, a random value of 0.4 with amp_random 5 gives -2 dB. Every region of
                // this note gets the same cut.
                var volumeRandom = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.AmpRandom);
                if (volumeRandom > 0f)
                {
                    volume -= sharedRandom * volumeRandom;
                }

                // amp_veltrack is not applied here; it is passed to the result with a default of
                // 100.
                var amp = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.AmpVeltrack, 100f);

                // This value is read again only for the debug log; the volume actually used has
                // already been accumulated above.
                var rawVolume = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Volume);
                Logger.Debug($"[SfzProvider] Resolve note={midiNote} sample='{region.Sample}' " +
                    $"rawVol={rawVolume:F1} amp={amount:F1} xfGain={xfGain:F3} finalVol={volume:F1} avt={amp:F0} " +
                    $"groupOpcodes=[{string.Join(",", group.Opcodes.Select(op => $"{op.Type}={SfzOpcodeReader.FormatOpcode(op)}"))}]");

                var velCurve = SfzOpcodeReader.CollectVelocityCurve(region.Opcodes, group.Opcodes, headerDirectives);

                var pitchKeycenter = SfzOpcodeReader.GetInt(region, OpCodeType.PitchKeyCenter)
                                    ?? SfzOpcodeReader.GetInt(group, OpCodeType.PitchKeyCenter)
                                    ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.PitchKeyCenter) : null)
                                    ?? midiNote;

                var regionLoopMode = SfzOpcodeReader.GetLoopMode(region.Opcodes);
                var groupLoopMode = SfzOpcodeReader.GetLoopMode(group.Opcodes);
                // When no level sets loop_mode, a region that has both loop_start at 0 or above
                // and loop_end above 0 loops continuously; otherwise it plays once.
                var effectiveLoopMode = regionLoopMode ?? groupLoopMode
                    ?? (headerDirectives is not null ? SfzOpcodeReader.GetLoopMode(headerDirectives) : null)
                    ?? (loopStartFromRegion >= 0 && loopEndFromRegion > 0 ? LoopMode.LoopContinuous : LoopMode.NoLoop);

                var sampleCount = SfzOpcodeReader.GetInt(region, OpCodeType.SampleCount)
                                  ?? SfzOpcodeReader.GetInt(group, OpCodeType.SampleCount)
                                  ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.SampleCount) : null);
                var offsetRandom = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.OffsetRandom);
                var offsetCc = (int)SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.OffsetCc);
                var offsetCcSfz = SfzOpcodeReader.GetInt(region, OpCodeType.OffsetCcSfz) ?? -1;
                // The filter type cascades from region to group to header, and defaults to no
                // filter.
                var filterType = SfzOpcodeReader.GetFilType(region.Opcodes, OpCodeType.FilType)
                                 ?? SfzOpcodeReader.GetFilType(group.Opcodes, OpCodeType.FilType)
                                 ?? (headerDirectives is not null ? SfzOpcodeReader.GetFilType(headerDirectives, OpCodeType.FilType) : null)
                                 ?? SfzFilterType.None;
                var filterCutoff = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Cutoff);
                var filterResonance = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Resonance);
                // Filter keycenter defaults to 60 and filter velocity tracking to 0 when unset at
                // every level.
                var filterKeycenter = SfzOpcodeReader.GetInt(region, OpCodeType.FilKeycenter)
                                      ?? SfzOpcodeReader.GetInt(group, OpCodeType.FilKeycenter)
                                      ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.FilKeycenter) : null)
                                      ?? 60;
                var filterVeltrack = SfzOpcodeReader.GetInt(region, OpCodeType.FilVeltrack)
                                     ?? SfzOpcodeReader.GetInt(group, OpCodeType.FilVeltrack)
                                     ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.FilVeltrack) : null)
                                     ?? 0;
                var filterRandom = SfzOpcodeReader.GetInt(region, OpCodeType.FilterRandom)
                                   ?? SfzOpcodeReader.GetInt(group, OpCodeType.FilterRandom)
                                   ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.FilterRandom) : null)
                                   ?? 0;
                // Exclusive group number; 0 means none. It is packed with off_by, off_mode
                // (default Fast) and off_time (default 0.006 s) into the voice group of the
                // result.
                var group_ = SfzOpcodeReader.GetInt(region, OpCodeType.ExclusiveGroup)
                             ?? SfzOpcodeReader.GetInt(group, OpCodeType.ExclusiveGroup)
                             ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.ExclusiveGroup) : null)
                             ?? 0;
                var offBy = SfzOpcodeReader.GetInt(region, OpCodeType.OffBy)
                            ?? SfzOpcodeReader.GetInt(group, OpCodeType.OffBy)
                            ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.OffBy) : null)
                            ?? 0;
                var offMode = SfzOpcodeReader.GetOffMode(region.Opcodes)
                              ?? SfzOpcodeReader.GetOffMode(group.Opcodes)
                              ?? (headerDirectives is not null ? SfzOpcodeReader.GetOffMode(headerDirectives) : null)
                              ?? OffMode.Fast;
                var offTime = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.OffTime, 0.006f);

                // Transposición en cents: valor base + transpose × 100 + tune
                var midiTransposition = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.MidiTransposition);
                // Transpose is in semitones and is multiplied by 100 below to give cents. For
                // example, transpose 2 with tune -15 adds 185 cents to the base value.
                var transpose = SfzOpcodeReader.GetInt(region, OpCodeType.Transpose)
                                ?? SfzOpcodeReader.GetInt(group, OpCodeType.Transpose)
                                ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.Transpose) : null)
                                ?? 0;
                var tune = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Tune);
                midiTransposition += transpose * 100f + tune;

                // Microtuning
                var scaleTuning = SfzOpcodeReader.GetInt(region, OpCodeType.PitchKeytrack)
                                  ?? SfzOpcodeReader.GetInt(group, OpCodeType.PitchKeytrack)
                                  ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.PitchKeytrack) : null)
                                  ?? 100;
                // pitch_keytrack values other than 100 scale the distance from the keycenter. With
                // 50, note 72 and keycenter 60, this adds (0.5 − 1) × 12 × 100 = −600 cents, so
                // the note sounds 6 semitones up instead of 12.
                if (scaleTuning != 100)
                {
                    midiTransposition += (scaleTuning / 100f - 1f) * (midiNote - pitchKeycenter) * 100f;
                }

                // Note polyphony defaults to 0 when no level sets it.
                var polyphony = SfzOpcodeReader.GetInt(region, OpCodeType.NotePolyphony)
                                ?? SfzOpcodeReader.GetInt(group, OpCodeType.NotePolyphony)
                                ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.NotePolyphony) : null)
                                ?? 0;
                var offset = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Offset);

                // Amp keytrack: dB por nota respecto al keycenter
                var ampKeytrack = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.AmpKeytrack);
                // amp_keytrack is in decibels per key away from the amp keycenter, which defaults
                // to 60. For example, 0.5 at note 72 adds +6 dB.
                var ampKeycenter = SfzOpcodeReader.GetInt(region, OpCodeType.AmpKeycenter)
                                   ?? SfzOpcodeReader.GetInt(group, OpCodeType.AmpKeycenter)
                                   ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.AmpKeycenter) : null)
                                   ?? 60;
                if (ampKeytrack != 0f)
                {
                    volume += ampKeytrack * (midiNote - ampKeycenter);
                }

                var rtDecay = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.RtDecay);

                // Velocity-switched (crossfade por velocity layered)
                var velCrossfade = new ResolvedVelCrossfade(
                    XfInLoVel: SfzOpcodeReader.GetInt(region, OpCodeType.XfInLoVel)
                        ?? SfzOpcodeReader.GetInt(group, OpCodeType.XfInLoVel)
                        ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.XfInLoVel) : null)
                        ?? 0,
                    XfInHiVel: SfzOpcodeReader.GetInt(region, OpCodeType.XfInHiVel)
                        ?? SfzOpcodeReader.GetInt(group, OpCodeType.XfInHiVel)
                        ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.XfInHiVel) : null)
                        ?? 0,
                    XfOutLoVel: SfzOpcodeReader.GetInt(region, OpCodeType.XfOutLoVel)
                        ?? SfzOpcodeReader.GetInt(group, OpCodeType.XfOutLoVel)
                        ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.XfOutLoVel) : null)
                        ?? 127,
                    XfOutHiVel: SfzOpcodeReader.GetInt(region, OpCodeType.XfOutHiVel)
                        ?? SfzOpcodeReader.GetInt(group, OpCodeType.XfOutHiVel)
                        ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.XfOutHiVel) : null)
                        ?? 127);

                if (velCrossfade.IsActive)
                {
                    // Like the CC crossfade, a gain of zero or less drops the region, and a
                    // partial gain is converted to decibels before it is added.
                    var velGain = SfzCrossfadeCalculator.ComputeVelocityCrossfadeGain(velocity, velCrossfade);
                    if (velGain <= 0f)
                    {
                        continue;
                    }

                    if (velGain < 1f)
                    {
                        volume += 20f * MathF.Log10(velGain);
                    }
                }

                // Variación de pitch (cents)
                var pitchRandom = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.PitchRandom);
                // Uses the same shared random value as random_range and amp_random, so pitch and
                // volume variation are correlated within a note. For example, 0.75 with
                // pitch_random 20 adds +10 cents.
                if (pitchRandom > 0f)
                {
                    // Uniforme ±pitchRandom cents alrededor del centro.
                    midiTransposition += (sharedRandom * 2f - 1f) * pitchRandom;
                }
                var pitchVeltrack = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.PitchVeltrack);
                if (pitchVeltrack != 0f)
                {
                    // Adds pitch_veltrack multiplied by the velocity exactly as passed in, with no
                    // rescaling.
                    midiTransposition += pitchVeltrack * velocity;
                }
                var fineTune = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Pitch);
                // The pitch opcode is added to the cents total after every other pitch term.
                if (fineTune != 0f)
                {
                    midiTransposition += fineTune;
                }

                // Global tune is added to the cents only when the result is built, so it is left
                // out of the transposition used above.
                var globalTune = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.GlobalTune);
                var pitchKeytrack = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.PitchKeytrack, 100f);
                var bendSmooth = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.BendSmooth);

                // fil2 resonant filter
                var filter2Type = SfzOpcodeReader.GetFilType(region.Opcodes, OpCodeType.Fil2Type)
                                  ?? SfzOpcodeReader.GetFilType(group.Opcodes, OpCodeType.Fil2Type)
                                  ?? (headerDirectives is not null ? SfzOpcodeReader.GetFilType(headerDirectives, OpCodeType.Fil2Type) : null)
                                  ?? SfzFilterType.None;
                // A second filter is emitted only when cutoff2 is above zero, whatever its type.
                // It uses a fixed keycenter of 60 and no key or velocity tracking.
                var filter2Cutoff = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Cutoff2);
                var filter2Resonance = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Resonance2);

                // EQ opcodes
                var eq1Gain = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Eq1Gain);
                // The three EQ bands default to 50, 500 and 5000 Hz with bandwidth 1 and gain 0
                // when unset.
                var eq1Freq = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Eq1Freq, 50f);
                var eq1Bw = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Eq1Bw, 1f);
                var eq2Gain = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Eq2Gain);
                var eq2Freq = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Eq2Freq, 500f);
                var eq2Bw = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Eq2Bw, 1f);
                var eq3Gain = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Eq3Gain);
                var eq3Freq = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Eq3Freq, 5000f);
                var eq3Bw = SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, OpCodeType.Eq3Bw, 1f);

                // The sample count, the offset CCs, pitch_keytrack (applied above as the scale
                // tuning) and bend_smooth have no field here; global_tune is added to the cents.
                float Read(OpCodeType type, float fallback = 0f) => SfzOpcodeReader.GetFloat(region, group, headerDirectives, mergedCcState, type, fallback);
                // Builds the note-on result. The pan, release (default 0.02 s), hold, end (default
                // -1), delay, width and other fields are read through the local Read helper for
                // the current region. Offset-like values are cast to integers, which truncates
                // them, and an inactive velocity crossfade is stored as null.
                results.Add(new ResolvedRegion(resolvedSamplePath, Read(OpCodeType.Pan), volume,
                    pitchKeycenter, Read(OpCodeType.AmpegRelease, 0.02f), effectiveLoopMode, loopStartFromRegion, loopEndFromRegion, amp,
                    VelocityCurve: velCurve, NotePolyphony: polyphony, AmpegHold: Read(OpCodeType.AmpegHold),
                    Offset: (int)offset, End: (int)Read(OpCodeType.End, -1f), PitchCents: midiTransposition + globalTune,
                    OffsetRandom: (int)offsetRandom, RtDecay: rtDecay,
                    Filter: new ResolvedFilter(filterType, filterCutoff, filterResonance, filterKeycenter,
                        Keytrack: (int)Read(OpCodeType.FilKeytrack), Veltrack: filterVeltrack),
                    VoiceGroup: new ResolvedVoiceGroup(group_, offBy, offMode, offTime),
                    Eq: new ResolvedEq(new EqBand(eq1Freq, eq1Bw, eq1Gain), new EqBand(eq2Freq, eq2Bw, eq2Gain), new EqBand(eq3Freq, eq3Bw, eq3Gain)),
                    AmpKeytrack: ampKeytrack, AmpKeycenter: ampKeycenter, Delay: Read(OpCodeType.Delay),
                    VelCrossfade: velCrossfade.IsActive ? velCrossfade : null,
                    PitchRandom: pitchRandom, PitchVeltrack: pitchVeltrack, DelayRandom: Read(OpCodeType.DelayRandom),
                    Width: Read(OpCodeType.Width, 100f), AmpegReleaseShape: Read(OpCodeType.AmpegReleaseShape),
                    Filter2: filter2Cutoff > 0f ? new ResolvedFilter(filter2Type, filter2Cutoff, filter2Resonance, 60, 0, 0) : null));
            }
        }

        // The counter advances once per call, however many regions matched. Keyswitch notes and
        // notes with no match leave it alone, so the next note-on repeats the same turn.
        if (anyMatched)
        {
            _roundRobinCounters[rrKey] = rrCount + 1;
        }

        return results;
    }

    /// <summary>Obtiene el mapa de articulaciones para un instrumento SFZ.</summary>
    public ArticulationMap GetArticulationMap(string instrumentId)
    {
        // A cached map is returned without checking whether the instrument is still loaded.
        if (_articulationMaps.TryGetValue(instrumentId, out var cached))
        {
            return cached;
        }

        if (!_cache.TryGetPath(instrumentId, out var sfzPath))
        {
            // Unknown ids get ArticulationMap.None, which is not cached, so a map is built once
            // the instrument has been loaded.
            return ArticulationMap.None;
        }

        var parsed = _cache.GetOrParse(sfzPath);
        var map = ArticulationMapBuilder.BuildFromSfz(parsed);
        // Concurrent first calls may each build a map; the last assignment is the one kept.
        _articulationMaps[instrumentId] = map;
        return map;
    }

    /// <summary>Establece manualmente la nota de keyswitch activa para un instrumento.</summary>
    public void SetKeyswitch(string instrumentId, int keyswitchNote)
    {
        // Sets the same per-instrument state that ResolveRegions reads through
        // GetCurrentKeyswitch.
        _keyswitchManager.SetKeyswitch(instrumentId, keyswitchNote);
    }

    /// <summary>
    /// Obtiene el rango min/max de notas MIDI del archivo SFZ (lokey mínimo, hikey máximo).
    /// Retorna null si no hay regiones o el archivo no está cargado.
    /// </summary>
    public (int Min, int Max)? GetKeyRange(string instrumentId)
    {
        if (!_cache.TryGetPath(instrumentId, out var sfzPath))
        {
            return null;
        }

        var parsed = _cache.GetOrParse(sfzPath);
        // The bounds start inverted, so the first region always replaces both values.
        var globalMin = 127;
        var globalMax = 0;
        var found = false;
        foreach (var (headerDirectives, group, _) in SfzFileCache.BuildGroupPairs(parsed))
        {
            foreach (var region in group.Regions)
            {
                // A key opcode pins both ends of the range to that note and takes precedence over
                // lokey and hikey at every level.
                var key = SfzOpcodeReader.GetInt(region, OpCodeType.Key)
                          ?? SfzOpcodeReader.GetInt(group, OpCodeType.Key)
                          ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.Key) : null);
                int lokey, hikey;
                if (key.HasValue)
                {
                    lokey = hikey = key.Value;
                }
                else
                {
                    // Missing bounds default to 0 and 127, so a region without limits stretches
                    // the result to the full MIDI range. Regions without a sample are counted as
                    // well.
                    lokey = SfzOpcodeReader.GetInt(region, OpCodeType.LoKey)
                            ?? SfzOpcodeReader.GetInt(group, OpCodeType.LoKey)
                            ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.LoKey) : null)
                            ?? 0;
                    hikey = SfzOpcodeReader.GetInt(region, OpCodeType.HiKey)
                            ?? SfzOpcodeReader.GetInt(group, OpCodeType.HiKey)
                            ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.HiKey) : null)
                            ?? 127;
                }

                if (lokey < globalMin)
                {
                    globalMin = lokey;
                }

                if (hikey > globalMax)
                {
                    globalMax = hikey;
                }

                found = true;
            }
        }
        // For example, one region with key 36 and one with lokey 40 and hikey 50 give (36, 50).
        return found ? (globalMin, globalMax) : null;
    }

    /// <summary>
    /// Obtiene el rango de pitch bend declarado en el archivo SFZ (bend_up/bend_down).
    /// Retorna en centavos: (bendUp positivo, bendDown negativo).
    /// Si no hay bend_up/down definidos, retorna valores por defecto (±200 cents).
    /// </summary>
    public (int BendUp, int BendDown) GetBendRange(string instrumentId)
    {
        if (!_cache.TryGetPath(instrumentId, out var sfzPath))
        {
            // Unknown ids get ±200 cents, the same values used when the file sets no bend range.
            return (200, -200);
        }

        var parsed = _cache.GetOrParse(sfzPath);
        int? bendUp = null, bendDown = null;
        foreach (var (headerDirectives, group, _) in SfzFileCache.BuildGroupPairs(parsed))
        {
            // Each value keeps the first one found in file order. The group and header of a pair
            // are checked before that group's regions, and the search stops as soon as both values
            // are known.
            bendUp ??= SfzOpcodeReader.GetInt(group, OpCodeType.BendUp)
                       ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.BendUp) : null);
            bendDown ??= SfzOpcodeReader.GetInt(group, OpCodeType.BendDown)
                         ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.BendDown) : null);
            if (bendUp.HasValue && bendDown.HasValue)
            {
                break;
            }

            foreach (var region in group.Regions)
            {
                bendUp ??= SfzOpcodeReader.GetInt(region, OpCodeType.BendUp);
                bendDown ??= SfzOpcodeReader.GetInt(region, OpCodeType.BendDown);
                if (bendUp.HasValue && bendDown.HasValue)
                {
                    break;
                }
            }

            if (bendUp.HasValue && bendDown.HasValue)
            {
                break;
            }
        }
        // Each missing side falls back on its own, so a file with only bend_up 1200 yields (1200,
        // -200).
        return (bendUp ?? 200, bendDown ?? -200);
    }

    /// <summary>
    /// Obtiene el CC de sustain usado por este instrumento SFZ.
    /// Busca en grupos y cabeceras por cc*_sustain_lo.
    /// </summary>
    public int GetSustainCc(string instrumentId)
    {
        if (!_cache.TryGetPath(instrumentId, out var sfzPath))
        {
            // CC 64 is returned both for unknown ids and when no group or header sets a sustain
            // CC.
            return 64;
        }

        var parsed = _cache.GetOrParse(sfzPath);
        foreach (var (headerDirectives, group, _) in SfzFileCache.BuildGroupPairs(parsed))
        {
            // Only groups and their headers are searched, never regions, and the first pair in
            // file order that sets a value wins.
            var sustainCc = SfzOpcodeReader.GetInt(group, OpCodeType.SustainCc)
                            ?? (headerDirectives is not null ? SfzOpcodeReader.GetInt(headerDirectives, OpCodeType.SustainCc) : null);
            if (sustainCc.HasValue)
            {
                return sustainCc.Value;
            }
        }

        return 64;
    }

    /// <summary>Obtiene la notación de drum mapping del archivo SFZ.</summary>
    public IReadOnlyList<DrumSound> GetDrumMapping(string instrumentId)
    {
        if (!_cache.TryGetPath(instrumentId, out var sfzPath))
        {
            return [];
        }

        var parsed = _cache.GetOrParse(sfzPath);
        // The drum mapping is built from the parsed file on every call; the result is not cached
        // here.
        return SfzDrumMapper.GetDrumMapping(parsed);
    }

    /// <summary>Lista los parámetros CC disponibles desde la sección Control del SFZ.</summary>
    public IReadOnlyList<InstrumentParameter> GetCcParameters(string instrumentId)
    {
        if (!_cache.TryGetPath(instrumentId, out var sfzPath))
        {
            return [];
        }

        var parsed = _cache.GetOrParse(sfzPath);
        var labels = parsed.Control?.CcLabels;
        if (labels is null || labels.Count == 0)
        {
            return [];
        }

        var defaults = parsed.Control?.CcDefaults;
        // Parameters are listed in ascending CC number. A labelled CC without a default gets 0.5;
        // for example, a label on CC 1 with no default yields (1, label, 0.5).
        return labels
            .OrderBy(kv => kv.Key)
            .Select(kv =>
            {
                var defaultValue = defaults is not null && defaults.TryGetValue(kv.Key, out var d) ? d : 0.5f;
                return new InstrumentParameter(kv.Key, kv.Value, defaultValue);
            })
            .ToList();
    }

    /// <summary>Carga un instrumento SFZ para que sus samples estén disponibles en la resolución.</summary>
    public void LoadInstrument(string instrumentId, string sfzPath)
    {
        // Registers the id and path with the cache, which every query later looks up through
        // TryGetPath.
        _cache.LoadInstrument(instrumentId, sfzPath);
    }

    /// <summary>Descarga un instrumento cargado previamente con LoadInstrument.</summary>
    public void UnloadInstrument(string instrumentId)
    {
        // After this, queries for the id return empty results or defaults, apart from a cached
        // articulation map.
        _cache.UnloadInstrument(instrumentId);
    }
}
