using Avalonia.Controls;
using Avalonia.Layout;
using Tortarix.Audio;
using Tortarix.Audio.Drums;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>
/// The drum track's sound design: a tune and a length knob per kit voice. The values are kept in
/// the track's drum config (where a freshly loaded kit reads them back) and sent to the kit.
/// </summary>
internal sealed class DrumMacroStrip : Border
{
    private readonly IInstrumentLoader _loader;
    private readonly Func<Track?> _getTrack;
    private readonly WrapPanel _knobs = new() { Orientation = Orientation.Horizontal, ItemSpacing = 12, LineSpacing = 8 };

    public DrumMacroStrip(IInstrumentLoader loader, Func<Track?> getTrack)
    {
        _loader = loader;
        _getTrack = getTrack;
        Child = _knobs;
    }

    /// <summary>Rebuilds the knobs for the current track's kit.</summary>
    public void Refresh()
    {
        _knobs.Children.Clear();
        var track = _getTrack();
        if (track is null || track.Type != TrackType.Drums) return;

        var config = track.GetConfig<DrumTrackConfig>();
        // A kit nobody configured yet is the one its patterns play.
        IEnumerable<DrumVoice> voices = config is { Voices.Count: > 0 }
            ? config.Voices
            : track.Placements.Select(p => p.Pattern).OfType<DrumPattern>().FirstOrDefault()?.Voices ?? [];

        foreach (var voice in voices.DistinctBy(v => v.Role))
        {
            var current = config?.Macros.GetValueOrDefault(voice.Role);
            var column = new StackPanel { Spacing = 2 };
            column.Children.Add(new TextBlock { Text = voice.DisplayName, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });
            var knobs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            knobs.Children.Add(Knob("Tune", current?.Tune ?? 0.5f, v => Set(track, voice, DrumMacro.Tune, v)));
            knobs.Children.Add(Knob("Length", current?.Length ?? 1f, v => Set(track, voice, DrumMacro.Length, v)));
            column.Children.Add(knobs);
            _knobs.Children.Add(column);
        }
    }

    private void Set(Track track, DrumVoice voice, DrumMacro macro, float value)
    {
        var config = track.GetConfig<DrumTrackConfig>();
        if (config is null)
        {
            config = new DrumTrackConfig();
            track.SetConfig(config);
        }
        if (!config.Macros.TryGetValue(voice.Role, out var macros))
            config.Macros[voice.Role] = macros = new DrumVoiceMacros();
        if (macro == DrumMacro.Tune) macros.Tune = value;
        else macros.Length = value;
        _loader.SetDrumMacro(track, voice.MidiNote, macro, value);
    }

    private static KiwiKnob Knob(string label, float value, Action<float> changed) =>
        new(new KiwiKnobViewModel { Label = label, Value = value }) { Radius = 14, PenWidth = 3, ValueChanged = changed };
}
