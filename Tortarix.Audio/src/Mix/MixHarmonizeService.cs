using Tortarix.Audio.Effects;
using Tortarix.Audio.Vst3;
using Tortarix.Core;
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Model;

namespace Tortarix.Audio.Mix;

/// <summary>
/// Runtime service that polls each track's spectrum, runs the masking analysis, and carves
/// the flagged bands via the per-track graphic EQ macros. After carving, it publishes a
/// `MixHarmonizedMessage` carrying the result on the message bus.
/// </summary>
public sealed class MixHarmonizeService
{
    private readonly Tortarix.Core.IMessageBus _bus;
    private readonly AudioEffectService _effectService;
    private readonly INativeHost _host;
    private readonly MaskingAnalyzer _analyzer;

    public MixHarmonizeService(INativeHost host, AudioEffectService effectService, Tortarix.Core.IMessageBus bus)
    {
        _host = host;
        _effectService = effectService;
        _bus = bus;
        // Presence floor 1e-4 is -40 dBFS, which is normalized 0.6 in NormalizedToEnergy.
        _analyzer = new MaskingAnalyzer(maxCutDb: 4f, presenceFloor: 1f / 10000f, maskThreshold: 0.25f, lowOwnershipHz: 250f);
    }

    public async Task<HarmonizeResult> HarmonizeAsync(IReadOnlyList<Track> tracks, int polls = 8, int pollIntervalMs = 40)
    {
        var measured = await MeasureAsync(tracks, polls, pollIntervalMs);
        var suggestions = _analyzer.Analyze(measured);
        Apply(tracks, suggestions);
        var result = new HarmonizeResult(suggestions);
        _bus.Publish(new MixHarmonizedMessage(result));
        return result;
    }

    // Reads each track's normalized spectrum from the host (polls × pollIntervalMs), converts
    // it to linear energy and averages over the polls, so energies add up cleanly.
    private async Task<IReadOnlyList<TrackBandEnergy>> MeasureAsync(IReadOnlyList<Track> tracks, int polls, int pollIntervalMs)
    {
        var sums = new Dictionary<int, double[]>();
        var counts = new Dictionary<int, int>();
        // One buffer is reused for every read. Values are copied into acc before the next track is
        // polled.
        var buffer = new float[HarmonizeBands.Count];

        for (var poll = 0; poll < polls; poll++)
        {
            foreach (var track in tracks)
            {
                var nativeId = track.NativeTrackId;
                // Tracks with no native id or a failed spectrum read get no entry, so they are
                // never owners and are never carved.
                if (nativeId <= 0 || _host.GetTrackSpectrum(nativeId, buffer) <= 0) continue;
                if (!sums.TryGetValue(nativeId, out var acc))
                {
                    acc = new double[HarmonizeBands.Count];
                    sums[nativeId] = acc;
                    counts[nativeId] = 0;
                }

                for (var band = 0; band < HarmonizeBands.Count; band++)
                    acc[band] += NormalizedToEnergy(buffer[band]);
                counts[nativeId]++;
            }

            // There is no delay after the last poll, so a pass takes (polls − 1) × pollIntervalMs
            // of waiting, 280 ms with the defaults.
            if (poll < polls - 1) await Task.Delay(pollIntervalMs);
        }

        var result = new List<TrackBandEnergy>(sums.Count);
        foreach (var (id, acc) in sums)
        {
            // counts is at least 1 for every id in sums, so this guard never changes the divisor.
            var n = Math.Max(1, counts[id]);
            var avg = new float[HarmonizeBands.Count];
            for (var band = 0; band < HarmonizeBands.Count; band++)
                avg[band] = (float)(acc[band] / n);
            result.Add(new TrackBandEnergy(id, avg));
        }

        return result;
    }

    // Drives each flagged track's `GraphicEq` macro values from the suggested moves. Only the
    // flagged bands' macros are edited; the other macro values are kept.
    private void Apply(IReadOnlyList<Track> tracks, IReadOnlyList<HarmonizeSuggestion> suggestions)
    {
        foreach (var suggestion in suggestions)
        {
            // Suggestions are keyed by native track id. The first track with that id receives the
            // moves.
            var track = tracks.FirstOrDefault(t => t.NativeTrackId == suggestion.TrackId);
            if (track == null) continue;

            var current = track.EffectStore.Get(AudioEffectSlot.GraphicEq);
            // The parameters are copied, so edits don't alter the stored settings until Set
            // replaces them.
            var values = current?.Parameters != null
                ? new Dictionary<string, float>(current.Parameters)
                : DefaultGraphicEqParameters();

            foreach (var move in suggestion.Moves)
                values[$"Macro{move.BandIndex}"] = GainDbToMacro(move.GainDb);

            var updated = new AudioEffectSettings
            {
                Slot = AudioEffectSlot.GraphicEq,
                Enabled = true,
                PresetName = current?.PresetName ?? "",
                Parameters = values,
            };

            track.EffectStore.Set(AudioEffectSlot.GraphicEq, updated);

            if (track.NativeTrackId <= 0) continue;
            _effectService.ApplyEffect(track.NativeTrackId, AudioEffectSlot.GraphicEq, updated);
        }
    }

    // Native `dbfs = normalized × 100 − 100`, stored as linear energy.
    private static float NormalizedToEnergy(float normalized) =>
        MathF.Pow(10f, (normalized * 100f - 100f) / 10f);

    // Graphic EQ gain (dB) → macro value: a linear map with 0 dB at 0.5 and ±12 dB at the ends.
    private static float GainDbToMacro(float gainDb) =>
        Math.Clamp(0.5f + gainDb / 24f, 0f, 1f);

    private static Dictionary<string, float> DefaultGraphicEqParameters()
    {
        // Every GraphicEq macro from EffectCatalog, each at its own default.
        var descriptor = EffectCatalog.Get(AudioEffectSlot.GraphicEq);
        var values = new Dictionary<string, float>(descriptor.Macros.Count);
        for (var i = 0; i < descriptor.Macros.Count; i++)
            values[$"Macro{i}"] = descriptor.Macros[i].Default;
        return values;
    }
}
