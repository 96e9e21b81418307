using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Theory.Core;
using Tortarix.Theory.Harmonies;
using Tortarix.Theory.Scales;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The bar under the piano roll that shows the typing keys: 1–7 enter the key's scale degrees in
/// <see cref="Octave"/> (Z/X step the octave, see <see cref="EditorKeyboardHandler"/>). The keys
/// and its degree buttons both go through <see cref="Enter"/> into the <see cref="MelodyReceiver"/>,
/// as a chord when the <see cref="AutoChordResolver"/> gives one. Collapsed, it keeps only its toggle.
/// </summary>
internal sealed class KeyboardHintBar : Border
{
    private readonly Func<long> _duration;
    private readonly KiwiIconToggle _collapse;
    private readonly StackPanel _content = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    private readonly TextBlock _octaveLabel = new() { VerticalAlignment = VerticalAlignment.Center, MinWidth = 48 };
    private readonly StackPanel _degrees = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    private MusicalKey _key = MusicalKey.CMajor;
    private int _octave = 4;

    public KeyboardHintBar(Func<long> duration)
    {
        _duration = duration;
        Padding = new Thickness(8, 2);
        Background = KiwiStyle.MakeBrush(KiwiPalette.Mantle);
        _collapse = new KiwiIconToggle { Icon = "⌨", IsChecked = true };
        ToolTip.SetTip(_collapse, "Keyboard entry hints");
        _collapse.Toggled += open => Collapsed = !open;

        var down = Button("−", () => Octave--);
        var up = Button("+", () => Octave++);
        _content.Children.Add(down);
        _content.Children.Add(_octaveLabel);
        _content.Children.Add(up);
        _content.Children.Add(_degrees);
        _content.Children.Add(new TextBlock
        {
            Text = "1–7 notes · Z/X octave · arrows move · Del delete · Ctrl+C/V/D copy, paste, duplicate",
            FontSize = KiwiStyle.FontTiny,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.SubText0),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
        });
        Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _collapse, _content } };
        Rebuild();
    }

    public IMelodyReceiver? MelodyReceiver { get; set; }
    public Func<PitchClass, Chord?>? AutoChordResolver { get; set; }

    public bool Collapsed
    {
        get => !_content.IsVisible;
        set
        {
            if (Collapsed == value) return;
            _content.IsVisible = !value;
            _collapse.SuppressEvents = true;
            _collapse.IsChecked = !value;
            _collapse.SuppressEvents = false;
            CollapsedChanged?.Invoke(value);
        }
    }

    public event Action<bool>? CollapsedChanged;

    /// <summary>The octave typed notes land in (C4 = middle C), 0–8.</summary>
    public int Octave
    {
        get => _octave;
        set
        {
            value = Math.Clamp(value, 0, 8);
            if (_octave == value) return;
            _octave = value;
            Rebuild();
            OctaveChanged?.Invoke(value);
        }
    }

    public event Action<int>? OctaveChanged;

    /// <summary>The key whose degrees the buttons and the 1–7 keys enter.</summary>
    public MusicalKey Key
    {
        get => _key;
        set { _key = value; Rebuild(); }
    }

    /// <summary>Enters scale degree 1–7 through the melody receiver, as a chord when one resolves.</summary>
    public void Enter(int degree)
    {
        if (MelodyReceiver is not { } receiver) return;
        var pc = _key.Scale.GetDegree(degree);
        if (AutoChordResolver?.Invoke(pc) is { } chord)
            receiver.InsertChord(chord, _duration());
        else
            receiver.InsertNote(pc, _duration(), _octave);
    }

    private void Rebuild()
    {
        _octaveLabel.Text = $"Oct {_octave}";
        _degrees.Children.Clear();
        for (var d = 1; d <= 7; d++)
        {
            var degree = d;
            _degrees.Children.Add(Button($"{d} {_key.Spell(_key.Scale.GetDegree(d))}", () => Enter(degree)));
        }
    }

    private static Button Button(string text, Action click)
    {
        var button = new Button { Content = text, FontSize = KiwiStyle.FontTiny, Padding = new Thickness(6, 2), Focusable = false };
        button.Click += (_, _) => click();
        return button;
    }
}
