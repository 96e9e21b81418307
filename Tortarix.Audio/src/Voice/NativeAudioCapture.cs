using Tortarix.Native;

namespace Tortarix.Audio.Voice;

/// <summary>
/// Records the native host's audio input. The host hands captured audio over as mono floats at its
/// own sample rate; they are drained every 50 ms while recording so its buffer does not overflow.
/// </summary>
public sealed class NativeAudioCapture : IAudioCapture
{
    private const int DrainIntervalMs = 50;
    private readonly AudioService _audio;
    private readonly List<float> _samples = [];
    private readonly float[] _scratch = new float[8192];
    private Timer? _drainTimer;

    public NativeAudioCapture(AudioService audio) => _audio = audio;

    public bool IsCapturing => _audio.NativeHostAvailable && NativeHost.IsCapturing() != 0;

    public bool TryEnableInput() => _audio.NativeHostAvailable && NativeHost.SetAudioInputEnabled(1) == 1;

    public void Start()
    {
        if (!_audio.NativeHostAvailable) return;
        lock (_samples) _samples.Clear();
        NativeHost.StartCapture();
        _drainTimer = new Timer(_ => Drain(), null, DrainIntervalMs, DrainIntervalMs);
    }

    public CapturedTake? Stop()
    {
        if (!_audio.NativeHostAvailable) return null;
        _drainTimer?.Dispose();
        _drainTimer = null;
        NativeHost.StopCapture();
        Drain();
        lock (_samples)
        {
            if (_samples.Count == 0) return null;
            return new CapturedTake
            {
                Samples = [.. _samples],
                SampleRate = _audio.Host.GetHostSampleRate(),
                HasGap = NativeHost.CaptureOverflowed() != 0,
            };
        }
    }

    /// <summary>Moves everything the host has captured so far into the take.</summary>
    private void Drain()
    {
        lock (_samples)
        {
            int n;
            while ((n = Math.Min(NativeHost.DrainCapture(_scratch, _scratch.Length), _scratch.Length)) > 0)
                _samples.AddRange(_scratch.AsSpan(0, n));
        }
    }
}
