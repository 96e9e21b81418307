using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Tortarix.Audio.Voice;
using Tortarix.Core;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Voice;

/// <summary>The voice take drawn as its waveform: one peak bar per column of the view.</summary>
public sealed class VoiceWaveformView : Control
{
    /// <summary>Peaks are kept at this resolution and spread over whatever width the view gets.</summary>
    private const int PeakCount = 1024;

    private float[] _peaks = [];

    public VoiceWaveformView()
    {
        Height = 56;
        KiwiPalette.ThemeChanged += InvalidateVisual;
    }

    /// <summary>The take's file path; null or an unreadable file leaves the view empty.</summary>
    internal string? FilePath { get; private set; }

    /// <summary>Largest absolute sample per peak slot, 0..1.</summary>
    internal IReadOnlyList<float> Peaks => _peaks;

    public void Show(string? filePath)
    {
        if (filePath == FilePath) return;
        FilePath = filePath;
        _peaks = [];
        if (filePath is not null && File.Exists(filePath))
        {
            try
            {
                var (samples, _) = WavAudio.ReadMono(filePath);
                var slots = Math.Min(PeakCount, samples.Length);
                _peaks = new float[slots];
                for (var i = 0; i < samples.Length && slots > 0; i++)
                {
                    var slot = (int)((long)i * slots / samples.Length);
                    _peaks[slot] = Math.Max(_peaks[slot], Math.Min(1f, Math.Abs(samples[i])));
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                Logger.Warn($"[voice] Could not draw the take {filePath}: {ex.Message}");
            }
        }
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        context.FillRectangle(KiwiStyle.MakeBrush(KiwiPalette.Active.Input), new Rect(size), 6);
        if (_peaks.Length == 0 || size.Width <= 0) return;
        var brush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        var middle = size.Height / 2;
        for (var x = 0; x < (int)size.Width; x++)
        {
            var peak = _peaks[(int)((long)x * _peaks.Length / (int)size.Width)];
            var half = Math.Max(0.5, peak * (middle - 2));
            context.FillRectangle(brush, new Rect(x, middle - half, 1, half * 2));
        }
    }
}
