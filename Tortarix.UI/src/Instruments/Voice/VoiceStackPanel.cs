/*
 * Shows and edits the extra voice layers of a bound VoicePattern as a vertical list, one bordered
 * row per layer with interval, sound, optional character picker and a remove button. Every edit
 * writes straight into the VoiceLayer or the pattern's Voices list, then raises StackChanged.
 * Rebuild is the single path that redraws: Bind, adding, removing and a timbre change all clear
 * the rows and rebuild them from the list, so each row's captured position always matches the
 * list. Until Bind is called, the add button is disabled and add and remove clicks do nothing.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Core.Controls;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Voice;

/// <summary>
/// The layer list for the harmonizer pane: one row per extra <see cref="VoiceLayer"/> —
/// pitch relationship, sound, character (formant), and remove. Editing a picker applies
/// to the bound <see cref="VoicePattern"/> immediately and raises
/// <see cref="StackChanged"/> so the host can react.
/// </summary>
public sealed class VoiceStackPanel : StackPanel
{
    /// <summary>
    /// _rows holds one bordered row per voice and is emptied and refilled by Rebuild; _empty and
    /// _add sit above and below it.
    /// </summary>
    private readonly StackPanel _rows;
    private readonly Button _add;
    private readonly TextBlock _empty;
    /// <summary>
    /// Stays null until Bind; AddVoice and every remove handler check it before touching Voices.
    /// </summary>
    private VoicePattern? _pattern;

    public VoiceStackPanel()
    {
        Orientation = Avalonia.Layout.Orientation.Vertical;
        Spacing = 8;

        _rows = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
            Spacing = 8,
        };
        _empty = new TextBlock
        {
            Text = "Just your voice. Add one to harmonise with yourself.",
            FontSize = 13,
            Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.TextSecondary),
        };
        _add = new Button
        {
            Content = "Add voice",
            Padding = new Avalonia.Thickness(12, 6),
            FontSize = 13,
            Background = Avalonia.Media.Brush.Parse(KiwiPalette.Surface),
            Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.Text),
            CornerRadius = new Avalonia.CornerRadius(8),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };
        _add.Click += (_, _) => AddVoice();

        // Child order sets the layout: hint text, rows, then the add button; the hint shows only
        // when there are no voices, so it never sits above real rows.
        Children.Add(_empty);
        Children.Add(_rows);
        Children.Add(_add);
    }

    /// <summary>Raised after any voice edit — rows changed, or a picker moved.</summary>
    public event Action? StackChanged;

    /// <summary>
    /// Replaces the bound pattern and redraws every row, but raises no StackChanged because nothing
    /// was edited.
    /// </summary>
    public void Bind(VoicePattern pattern)
    {
        _pattern = pattern;
        Rebuild();
    }

    /// <summary>Add one layer: a third above, six dB down, panned opposite to the
    /// previous layer.</summary>
    private void AddVoice()
    {
        if (_pattern == null) return;
        // Pan is read before the new layer is added, so it alternates by position: the first layer
        // (count 0) gets -0.4, the second (count 1) gets +0.4, the third gets -0.4 again.
        _pattern.Voices.Add(new VoiceLayer
        {
            Base = VoiceBase.Sung,
            IntervalSemitones = 4,
            GainDb = -6.0f,
            Pan = _pattern.Voices.Count % 2 == 0 ? -0.4f : 0.4f,
        });
        Rebuild();
        StackChanged?.Invoke();
    }

    private void Rebuild()
    {
        _rows.Children.Clear();
        // With no pattern this falls back to an empty list, so the hint shows and no rows are
        // built.
        var voices = _pattern?.Voices ?? [];
        _empty.IsVisible = voices.Count == 0;
        _add.IsEnabled = _pattern != null;

        // Each row's remove button keeps this position, which is why every change to the list must
        // come back through Rebuild.
        for (int i = 0; i < voices.Count; i++)
            _rows.Children.Add(BuildRow(voices[i], i));
    }

    private Border BuildRow(VoiceLayer voice, int index)
    {
        var panel = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // Labels are one-based: index 0 gives "Voice 1", index 2 gives "Voice 3".
        panel.Children.Add(Label(index == 0 ? "Voice 1" : $"Voice {index + 1}"));
        panel.Children.Add(IntervalPicker(voice));
        panel.Children.Add(SoundPicker(voice));
        // The character picker appears only for Natural voices; SoundPicker rebuilds on a timbre
        // change so it can appear or disappear.
        if (voice.Timbre == VoiceTimbre.Natural)
            panel.Children.Add(CharacterPicker(voice));
        panel.Children.Add(Remove(index));

        return new Border
        {
            Background = Avalonia.Media.Brush.Parse(KiwiPalette.Surface),
            CornerRadius = new Avalonia.CornerRadius(12),
            Padding = new Avalonia.Thickness(8),
            Child = panel,
        };
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontSize = 13,
        Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.TextSecondary),
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        MinWidth = 52,
    };

    /// <summary>
    /// The picker offers fixed intervals in semitones, from an octave below (-12) to an octave
    /// above (+12), and writes the chosen value into the layer.
    /// </summary>
    private Control IntervalPicker(VoiceLayer voice)
    {
        var choices = new[]
        {
            new IntervalChoice("Octave below", -12),
            new IntervalChoice("Fifth below", -7),
            new IntervalChoice("Third below", -3),
            new IntervalChoice("Unison", 0),
            new IntervalChoice("Third above", 4),
            new IntervalChoice("Fifth above", 7),
            new IntervalChoice("Octave above", 12),
        };

        var box = new KiwiComboBox { FontSize = 13, MinWidth = 130 };
        foreach (var c in choices) box.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c });
        // A stored interval outside this list, such as 5 below, finds no match and shows Unison;
        // the stored value is untouched until the user picks something.
        box.SelectedIndex = Array.FindIndex(choices, c => c.Semitones == voice.IntervalSemitones);
        if (box.SelectedIndex < 0)
            box.SelectedIndex = Array.FindIndex(choices, c => c.Semitones == 0);

        // The handler is attached only after the initial selection, so showing the stored value
        // neither writes to the voice nor raises StackChanged.
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is not ComboBoxItem { Tag: IntervalChoice choice }) return;
            // Picking the interval the voice already has changes nothing, so its detune is left as
            // it is.
            if (voice.IntervalSemitones == choice.Semitones) return;
            voice.IntervalSemitones = choice.Semitones;
            // Unison must not be a bit-for-bit doubling; nine cents of detune keeps the
            // two voices apart.
            voice.DetuneCents = choice.Semitones == 0 ? 9.0f : 0.0f;
            StackChanged?.Invoke();
        };
        return box;
    }

    private Control SoundPicker(VoiceLayer voice)
    {
        var box = new KiwiComboBox { FontSize = 13, MinWidth = 110 };
        box.Items.Add(new ComboBoxItem { Content = "Natural", Tag = VoiceTimbre.Natural });
        box.Items.Add(new ComboBoxItem { Content = "Robot", Tag = VoiceTimbre.Vocoder });
        // Any timbre other than Vocoder is shown as Natural.
        box.SelectedIndex = voice.Timbre == VoiceTimbre.Vocoder ? 1 : 0;

        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is not ComboBoxItem { Tag: VoiceTimbre timbre }) return;
            if (voice.Timbre == timbre) return;
            voice.Timbre = timbre;
            // Robot reads best as a made voice; switching to it seeds a clear buzz and
            // rebuilds so the character picker can drop away.
            if (timbre == VoiceTimbre.Vocoder)
            {
                voice.Base = VoiceBase.Melody;
                voice.CarrierNoiseMix = 0.15f;
            }
            Rebuild();
            StackChanged?.Invoke();
        };
        return box;
    }

    private Control CharacterPicker(VoiceLayer voice)
    {
        var choices = new[]
        {
            new CharacterChoice("Same voice", 0),
            new CharacterChoice("Lower", -4),
            new CharacterChoice("Higher", 4),
        };

        var box = new KiwiComboBox { FontSize = 13, MinWidth = 110 };
        foreach (var c in choices) box.Items.Add(new ComboBoxItem { Content = c.Name, Tag = c });

        // Only the first formant point is read. Its sign picks the row, and anything within 0.01
        // of zero counts as Same voice: -2 shows Lower, 0.005 shows Same voice.
        double current = voice.Formant.Count > 0 ? voice.Formant[0].Semitones : 0;
        box.SelectedIndex = Math.Abs(current) < 0.01 ? 0 : current < 0 ? 1 : 2;

        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is not ComboBoxItem { Tag: CharacterChoice c }) return;
            // A pick replaces the whole formant list with one point at 0.0 holding ±4, or with an
            // empty list for Same voice, so any other points are dropped.
            voice.Formant = c.Semitones != 0
                ? [new VoiceFormantPoint(0.0, c.Semitones)]
                : [];
            StackChanged?.Invoke();
        };
        return box;
    }

    private Button Remove(int index)
    {
        var remove = new Button
        {
            Content = "✕",
            Padding = new Avalonia.Thickness(8, 4),
            FontSize = 13,
            Background = Avalonia.Media.Brush.Parse(KiwiPalette.Input),
            Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.TextSecondary),
            CornerRadius = new Avalonia.CornerRadius(8),
        };
        Avalonia.Controls.ToolTip.SetTip(remove, "Remove this voice");
        remove.Click += (_, _) =>
        {
            // The check keeps a click from removing past the end of the list if it has shrunk
            // since this row was built.
            if (_pattern == null || index >= _pattern.Voices.Count) return;
            _pattern.Voices.RemoveAt(index);
            Rebuild();
            StackChanged?.Invoke();
        };
        return remove;
    }

    /// <summary>
    /// Carried in each item's Tag, so the handler reads semitones back from the selected item
    /// instead of relying on its position.
    /// </summary>
    private sealed class IntervalChoice
    {
        public IntervalChoice(string name, int semitones) { Name = name; Semitones = semitones; }
        public string Name { get; }
        public int Semitones { get; }
    }

    private sealed class CharacterChoice
    {
        /// <summary>
        /// Semitones is a double here so it can go straight into a VoiceFormantPoint.
        /// </summary>
        public CharacterChoice(string name, double semitones) { Name = name; Semitones = semitones; }
        public string Name { get; }
        public double Semitones { get; }
    }
}
