using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Tortarix.Core;
using Tortarix.Projects;
using Tortarix.Theory.Harmonies;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Harmony.Style;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The compose-assist column beside the melodic editors: the flow pad (nine chord cells rated
/// for what fits next, with the parallel-key borrow in the middle), the genre's chord
/// suggestions, and below them the compose tools (the generator panel). A pad pick goes into the
/// active editor at its insert cursor.
/// </summary>
internal sealed class TheoryPanel : UserControl, IKeyboardReceiver
{
    private readonly CompositionService _composition;
    private readonly EditorServices _editorServices;
    private readonly ChordSuggestionPanel _suggestions;
    private readonly FlowChordPadView _pad;
    private readonly StackPanel _body;
    private readonly TextBlock _chevron;
    private readonly ContentControl _composeToolsHost = new();
    private bool _collapsed;

    public TheoryPanel(EditorServices editorServices, CompositionService composition)
    {
        _editorServices = editorServices;
        _composition = composition;

        FlowPad = new FlowPadEngine { CurrentKey = composition.Key };
        _pad = new FlowChordPadView(FlowPad);
        _pad.CellActivated += ActivateCell;
        _suggestions = new ChordSuggestionPanel(editorServices) { Height = 150, CurrentKey = composition.Key };

        _chevron = new TextBlock { FontSize = KiwiStyle.FontTiny, VerticalAlignment = VerticalAlignment.Center };
        var title = KiwiStyle.SectionHeader("Harmony");
        title.Margin = new Thickness(0);
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(12, 8, 12, 4),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Children = { _chevron, title },
        };
        header.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            Collapsed = !Collapsed;
            CollapsedChanged?.Invoke(Collapsed);
        };

        _body = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(12, 0, 12, 8),
            Children = { _pad, _suggestions },
        };
        Content = new StackPanel { Children = { header, _body, _composeToolsHost } };
        Collapsed = false;
    }

    /// <summary>Raised when the user folds or unfolds the harmony section (not when code sets <see cref="Collapsed"/>).</summary>
    public event Action<bool>? CollapsedChanged;

    /// <summary>Whether the flow pad and the suggestions are folded away; the compose tools stay.</summary>
    public bool Collapsed
    {
        get => _collapsed;
        set
        {
            _collapsed = value;
            _body.IsVisible = !value;
            _chevron.Text = value ? "▶" : "▼";
        }
    }

    /// <summary>The pad's control, e.g. for the intro guide to point at.</summary>
    public Control FlowChordPad => _pad;

    /// <summary>The pad's state: the recommendation wiring sets its engine, traits and context.</summary>
    internal FlowPadEngine FlowPad { get; }

    /// <summary>The editor that pad picks go into; null while no melodic editor is active.</summary>
    internal IMelodicEditor? ActiveEditor { get; set; }

    public void SetComposeTools(Control tools) => _composeToolsHost.Content = tools;

    public void Subscribe(IMessageBus bus)
    {
        bus.Subscribe<MusicalKeyChangedMessage>(msg => OnUi(() =>
        {
            FlowPad.CurrentKey = msg.Key;
            _suggestions.CurrentKey = msg.Key;
            _suggestions.InvalidateVisual();
        }));
        bus.Subscribe<ChordComplexityChangedMessage>(msg => OnUi(() =>
        {
            FlowPad.ChordComplexity = msg.Complexity;
            _suggestions.ChordComplexity = msg.Complexity;
            _suggestions.InvalidateVisual();
        }));
        bus.Subscribe<ProjectLoadedMessage>(msg => OnUi(() =>
        {
            FlowPad.CurrentKey = _composition.Key;
            FlowPad.LastChord = null;
            _suggestions.CurrentKey = _composition.Key;
            if (msg.Project is { } project) _suggestions.ChordComplexity = FlowPad.ChordComplexity = project.ChordComplexity;
            RefreshSuggestions();
        }));
        bus.Subscribe<GenreChangedMessage>(_ => OnUi(RefreshSuggestions));
        bus.Subscribe<HarmonicProgressionChangedMessage>(_ => OnUi(RefreshSuggestions));
    }

    /// <summary>
    /// Keys 1–9 play the pad's cells in reading order, 5 being the borrow toggle: the pad is a
    /// 3×3 grid like a numpad read top-down. The keys reach the panel only after the editor has
    /// passed on them: Ctrl+1–9 always, plain digits when the editor did not take them (its
    /// scale degrees are 1–7, so 8 and 9, or every digit while it has no pattern).
    /// </summary>
    public bool HandleKeyDown(KeyEventArgs e)
    {
        if (Collapsed || e.KeyModifiers is not (KeyModifiers.None or KeyModifiers.Control)) return false;
        int cell = e.Key switch
        {
            >= Key.D1 and <= Key.D9 => e.Key - Key.D1,
            >= Key.NumPad1 and <= Key.NumPad9 => e.Key - Key.NumPad1,
            _ => -1,
        };
        if (cell < 0) return false;
        ActivateCell(cell);
        return true;
    }

    private void ActivateCell(int index)
    {
        var chord = FlowPad.ActivateCell(index);
        if (chord is null) return;
        _editorServices.Recommendations.OnChordSelected(chord);
        _suggestions.InvalidateVisual();
        if (ActiveEditor is not { } editor) return;
        switch (FlowPad.Mode)
        {
            case FlowPadMode.Note:
                editor.InsertNote(chord.Root, editor.DrawDuration, editor.CurrentOctave);
                break;
            case FlowPadMode.Arpeggio when FlowPad.ArpeggioPattern is { } arpeggio:
                editor.InsertArpeggio(chord, arpeggio, editor.DrawDuration);
                break;
            default:
                editor.InsertChord(chord, editor.DrawDuration);
                break;
        }
    }

    private void RefreshSuggestions()
    {
        _suggestions.UpdateVisibility();
        _suggestions.InvalidateVisual();
    }

    private static void OnUi(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }
}

/// <summary>The flow pad's 3×3 cells: chord name over its numeral, tinted by rating; the centre toggles borrowing.</summary>
internal sealed class FlowChordPadView : Control
{
    private const double CellGap = 4;
    private readonly FlowPadEngine _engine;

    public FlowChordPadView(FlowPadEngine engine)
    {
        _engine = engine;
        Height = 150;
        Cursor = new Cursor(StandardCursorType.Hand);
        engine.CellsChanged += InvalidateVisual;
        KiwiPalette.ThemeChanged += InvalidateVisual;
    }

    /// <summary>Raised with the index (0–8, reading order) of a clicked cell.</summary>
    public event Action<int>? CellActivated;

    public override void Render(DrawingContext dc)
    {
        GenreOverlayColors.EnsureBrushes();
        var cells = _engine.Cells;
        for (int i = 0; i < cells.Length; i++)
        {
            var cell = cells[i];
            var rect = CellRect(i);
            IBrush background = cell.IsToggle
                ? KiwiStyle.MakeBrush(_engine.Borrowing ? KiwiPalette.Accent : KiwiPalette.Surface)
                : cell.Rating is { } rating && GenreOverlayColors.RatingBackground(rating) is { } tint
                    ? tint
                    : GenreOverlayColors.SuggestionNeutralBg;
            dc.DrawRectangle(background, cell.IsEmpty ? null : KiwiStyle.MakePen(KiwiPalette.Border), rect, 6, 6);
            if (cell.IsEmpty) continue;

            var label = KiwiStyle.FormatText(cell.Label ?? "", KiwiStyle.FontSmall, GenreOverlayColors.SuggestionText, KiwiStyle.UITypeface);
            var sub = KiwiStyle.FormatText(cell.SubLabel ?? "", KiwiStyle.FontTiny, GenreOverlayColors.SuggestionSubText, KiwiStyle.NormalTypeface);
            double top = rect.Y + (rect.Height - label.Height - sub.Height) / 2;
            dc.DrawText(label, new Point(rect.X + (rect.Width - label.Width) / 2, top));
            dc.DrawText(sub, new Point(rect.X + (rect.Width - sub.Width) / 2, top + label.Height));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pos = e.GetPosition(this);
        for (int i = 0; i < 9; i++)
        {
            if (!CellRect(i).Contains(pos)) continue;
            e.Handled = true;
            CellActivated?.Invoke(i);
            return;
        }
    }

    private Rect CellRect(int index)
    {
        double w = (Bounds.Width - CellGap * 2) / 3;
        double h = (Bounds.Height - CellGap * 2) / 3;
        return new Rect(index % 3 * (w + CellGap), index / 3 * (h + CellGap), Math.Max(0, w), Math.Max(0, h));
    }
}
