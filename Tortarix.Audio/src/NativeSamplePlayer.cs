/*
 * Plays samples through the native host by file path and reuses the sample id the host returns for
 * each path. Play and Preload both go through GetOrLoad, which caches the id per path. Stop acts
 * only on cached paths, so stopping a never-played sample does nothing. A failed load is cached as
 * a negative id, so the file is not retried and Play returns silently.
 */
using System.Collections.Concurrent;
using Tortarix.Audio.Sfz;
using Tortarix.Audio.Vst3;
using Tortarix.Core;

namespace Tortarix.Audio;

public sealed class NativeSamplePlayer : ISamplePlayer
{
    private readonly INativeHost _host;
    private readonly object _loadLock;
    private readonly ConcurrentDictionary<string, int> _sampleIdCache;

    public NativeSamplePlayer(INativeHost host)
    {
        _host = host;
        _loadLock = new object();
        _sampleIdCache = new ConcurrentDictionary<string, int>();
    }

    public void Play(int trackId, string samplePath, int midiNote, ref SampleMix mix, ref SampleEnvelope envelope, ref SampleLoop loop, ref SampleFilter filter, ref SampleEq eq)
    {
        var sampleId = this.GetOrLoad(samplePath);
        if (sampleId < 0)
        {
            return;
        }

        _host.PlaySample(trackId, sampleId, midiNote, ref mix, ref envelope, ref loop, ref filter, ref eq);
    }

    public void Stop(int trackId, string samplePath, int midiNote, float fadeSeconds = 0f)
    {
        if (_sampleIdCache.TryGetValue(samplePath, out var sampleId))
        {
            _host.StopSample(trackId, sampleId, midiNote, fadeSeconds);
        }
    }

    public void Preload(string samplePath)
    {
        this.GetOrLoad(samplePath);
    }

    public void SetExpression(int trackId, float gain)
    {
        _host.SetSampleExpression(trackId, gain);
    }

    public void SetPitchBend(int trackId, float factor)
    {
        _host.SetSamplePitchBend(trackId, factor);
    }

    private int GetOrLoad(string path)
    {
        return _sampleIdCache.GetOrAdd(path, p =>
        {
            int id;
            // GetOrAdd can run this factory more than once for the same path under contention; the
            // lock keeps native LoadSample calls from overlapping.
            lock (_loadLock)
            {
                id = _host.LoadSample(p);
            }
            if (id < 0)
            {
                Logger.Warn($"[NativeSamplePlayer] Failed to load sample: {p}");
            }
            return id;
        });
    }
}
