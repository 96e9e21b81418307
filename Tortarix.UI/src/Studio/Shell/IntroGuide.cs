/*
 * Draws a full-window guided tour over the studio and handles its input. Start shows a welcome
 * card; each step then darkens the window except for a margin around the step's target control,
 * outlines that gap, and places a text card beside it, or centres the card when the target can't
 * be located. Render records the rectangles of every clickable element, and the pointer handlers
 * test clicks against the rectangles from the last render. Advance and GoBack run each step's
 * Setup and Teardown as the user moves between steps, and Complete hides the overlay and calls the
 * completion callback.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Studio.Shell;

internal sealed class IntroGuide : Control
{
    private const double BackdropOpacity = 0.75;
    private const double CardPadding = 16;
    private const double HoleMargin = 6;
    private readonly Action _onCompleted;
    private readonly IntroStep[] _steps;
    private Rect _backBtnRect;
    /// <summary>
    /// -1 means the welcome screen; 0 to _steps.Length - 1 index the tour steps.
    /// </summary>
    private int _currentStep = -1;
    private Rect _nextBtnRect;
    private Rect _shortcutsLinkRect;
    private Rect _skipBtnRect;
    private Rect _startBtnRect;

    public IntroGuide(IntroStep[] steps, Action onCompleted)
    {
        _steps = steps;
        _onCompleted = onCompleted;

        Focusable = true;
        IsHitTestVisible = true;
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;

        // Marks every press as handled so clicks don't reach the controls beneath the overlay,
        // including through the spotlight gap.
        PointerPressed += (_, e) => e.Handled = true;
    }

    public override void Render(DrawingContext dc)
    {
        EnsureBrushes();

        var bounds = Bounds;
        // A transparent fill over the whole area keeps the control hit-testable where no backdrop
        // is drawn, such as inside the spotlight gap.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(bounds.Size));

        if (_currentStep == -1)
        {
            RenderWelcome(dc, bounds);
            return;
        }

        // Covers an index past the last step, which Advance produces just before it calls
        // Complete; nothing is drawn.
        if (_currentStep < 0 || _currentStep >= _steps.Length) return;

        var step = _steps[_currentStep];
        var hole = GetTargetBounds(step.Target);

        if (hole == null)
        {
            // Without a locatable target the backdrop covers everything and a fixed 300x140 card
            // is centred.
            dc.DrawRectangle(_bgBrush, null, new Rect(bounds.Size));
            var centerCard = CenterCard(bounds, 300, 140);
            RenderCard(dc, centerCard, step);
            RenderNavButtons(dc, bounds);
            return;
        }

        var inflatedHole = hole.Value.Inflate(HoleMargin);
        RenderBackdropWithHole(dc, bounds, inflatedHole);

        dc.DrawRectangle(null, _accentPen, inflatedHole);

        // The card height is measured from the step's text so PositionCard can tell whether the
        // card fits above or below the gap.
        var cardRect = PositionCard(bounds, inflatedHole, 300, EstimateCardHeight(step));
        RenderCard(dc, cardRect, step);
        RenderNavButtons(dc, bounds);
    }

    /// <summary>
    /// Always restarts at the welcome screen, even after an earlier Complete left _currentStep at a
    /// later step.
    /// </summary>
    public void Start()
    {
        _currentStep = -1;
        IsVisible = true;
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Right:
            case Key.Enter:
            case Key.Space:
                // On the welcome screen this enters step 0; on the last step it finishes the tour.
                Advance();
                e.Handled = true;
                break;
            case Key.Left:
                GoBack();
                e.Handled = true;
                break;
            case Key.Escape:
                Complete();
                e.Handled = true;
                break;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var pos = e.GetPosition(this);
        // The hand cursor appears only over the shortcuts link, and only on the welcome screen,
        // where that rectangle was last drawn.
        var onLink = _currentStep == -1 && _shortcutsLinkRect.Contains(pos);
        Cursor = onLink ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        var pos = e.GetPosition(this);

        // The welcome screen has its own buttons, so the step navigation rectangles are ignored
        // here.
        if (_currentStep == -1)
        {
            if (_startBtnRect.Contains(pos))
            {
                Advance();
                e.Handled = true;
            }
            else if (_shortcutsLinkRect.Contains(pos))
            {
                OpenShortcutsUrl();
                e.Handled = true;
            }
            return;
        }

        if (_nextBtnRect.Contains(pos))
        {
            Advance();
            e.Handled = true;
        }
        else if (_backBtnRect != default && _backBtnRect.Contains(pos))
        {
            GoBack();
            e.Handled = true;
        }
        else if (_skipBtnRect.Contains(pos))
        {
            Complete();
            e.Handled = true;
        }
    }

    private void Advance()
    {
        // Moving from the welcome screen (-1) enters step 0; moving past the last step ends the
        // tour instead of rendering.
        _currentStep++;
        if (_currentStep >= _steps.Length)
        {
            Complete();
            return;
        }
        // Setup runs before the redraw, so anything it makes visible can be located by
        // GetTargetBounds in the next Render.
        _steps[_currentStep].Setup?.Invoke();
        InvalidateVisual();
    }

    private static Rect CenterCard(Rect bounds, double w, double h)
    {
        return new Rect((bounds.Width - w) / 2, (bounds.Height - h) / 2, w, h);
    }

    private static double Clamp(double value, double min, double max)
    {
        return value < min ? min : value > max ? max : value;
    }

    private void Complete()
    {
        // _currentStep is left as it is; Start resets it before the next showing.
        IsVisible = false;
        _onCompleted();
    }

    /// <summary>
    /// The brushes are static and shared by every instance; they are rebuilt only when
    /// ThemeBrushCache.Generation differs from the value stored at the last rebuild, so a theme
    /// change takes effect on the next Render.
    /// </summary>
    private static void EnsureBrushes()
    {
        if (_brushGen == ThemeBrushCache.Generation) return;
        _brushGen = ThemeBrushCache.Generation;

        _bgBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Bg, 0xBF);
        _surfaceBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Surface);
        _textBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary);
        _secondaryBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary);
        _accentBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent);
        _accentPen = KiwiStyle.MakePen(KiwiPalette.Active.Accent, 2);
        _cardBorderPen = KiwiStyle.MakePen(KiwiPalette.Active.Accent, 1.5);
    }

    private static double EstimateCardHeight(IntroStep step)
    {
        // 268 is the 300-wide card minus CardPadding on both sides, the same wrap width RenderCard
        // uses.
        var cardW = 300.0 - 32;
        var title = new FormattedText(step.Title, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, KiwiStyle.UITypeface, 15, Brushes.Black) { MaxTextWidth = cardW };
        var desc = new FormattedText(step.Description, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, KiwiStyle.NormalTypeface, 13, Brushes.Black) { MaxTextWidth = cardW };
        // Follows RenderCard's layout: padding, title, 8-pixel gap, description, padding. For a
        // 20-high title and 36-high description: 32 + 20 + 8 + 36 = 96.
        return CardPadding * 2 + title.Height + 8 + desc.Height;
    }

    private Rect? GetTargetBounds(Control? target)
    {
        // Targets that are hidden or have no width give null, so the step falls back to the
        // centred card.
        if (target == null || !target.IsVisible || target.Bounds.Width < 1) return null;

        try
        {
            var transform = target.TransformToVisual(this);
            if (!transform.HasValue) return null;
            var matrix = transform.Value;
            // Transforming the origin gives the target's top-left corner in this control's
            // coordinates; the size comes from the target's own bounds.
            var point = matrix.Transform(new Point());
            return new Rect(point, target.Bounds.Size);
        }
        catch
        {
            // A failed transform is treated like a missing target, giving the centred layout.
            return null;
        }
    }

    private void GoBack()
    {
        // There is nothing before the welcome screen.
        if (_currentStep <= -1) return;
        if (_currentStep >= 0 && _currentStep < _steps.Length)
            _steps[_currentStep].Teardown?.Invoke();
        _currentStep--;
        // Going back from step 0 lands on the welcome screen, which has no Setup to run.
        if (_currentStep >= 0)
            _steps[_currentStep].Setup?.Invoke();
        InvalidateVisual();
    }

    private static void OpenShortcutsUrl()
    {
        try
        {
            // Shell execute makes the operating system open the page in the default browser; any
            // failure is ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://studio-docs.example/docs/shortcuts.html",
                UseShellExecute = true
            });
        }
        catch { }
    }

    /// <summary>
    /// Tries four placements in order: below the gap, above it, to its right, then to its left,
    /// each 12 pixels away. For an 800x600 area, a gap from y=450 to 500 and a 120-high card, below
    /// fails (500+12+120=632) and above fits, giving y=318 and x clamped to 12..488.
    /// </summary>
    private static Rect PositionCard(Rect bounds, Rect hole, double cardW, double cardH)
    {
        var padding = 12.0;

        if (hole.Bottom + padding + cardH < bounds.Height)
            return new Rect(
                Clamp(hole.Left, padding, bounds.Width - cardW - padding), hole.Bottom + padding,
                cardW, cardH);

        if (hole.Top - padding - cardH > 0)
            return new Rect(
                Clamp(hole.Left, padding, bounds.Width - cardW - padding), hole.Top - padding - cardH,
                cardW, cardH);

        if (hole.Right + padding + cardW < bounds.Width)
            return new Rect(
                hole.Right + padding, Clamp(hole.Top, padding, bounds.Height - cardH - padding),
                cardW, cardH);

        // The fallback is placed left of the gap without checking fit; x is at least the padding.
        return new Rect(
            Math.Max(padding, hole.Left - padding - cardW),
            Clamp(hole.Top, padding, bounds.Height - cardH - padding),
            cardW, cardH);
    }

    /// <summary>
    /// Top and bottom strips span the full width while the side strips span only the gap's height,
    /// so no area is painted twice and the translucent backdrop stays even. Strips for edges the
    /// gap reaches or passes are skipped.
    /// </summary>
    private static void RenderBackdropWithHole(DrawingContext dc, Rect bounds, Rect hole)
    {
        var size = new Rect(bounds.Size);

        if (hole.Top > 0)
            dc.DrawRectangle(_bgBrush, null,
                new Rect(0, 0, size.Width, hole.Top));
        if (hole.Bottom < size.Height)
            dc.DrawRectangle(_bgBrush, null,
                new Rect(0, hole.Bottom, size.Width, size.Height - hole.Bottom));
        if (hole.Left > 0)
            dc.DrawRectangle(_bgBrush, null,
                new Rect(0, hole.Top, hole.Left, hole.Height));
        if (hole.Right < size.Width)
            dc.DrawRectangle(_bgBrush, null,
                new Rect(hole.Right, hole.Top, size.Width - hole.Right, hole.Height));
    }

    private void RenderButton(DrawingContext dc, string text, double cx, double y,
        bool primary, out Rect hitRect)
    {
        var fmt = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, KiwiStyle.UITypeface, 13,
            primary ? _surfaceBrush : _secondaryBrush);

        // 12 pixels of padding on each side horizontally and 6 vertically, matching the text
        // offset below; cx is the button's horizontal centre.
        var w = fmt.Width + 24;
        var h = fmt.Height + 12;
        var rect = new Rect(cx - w / 2, y, w, h);

        var fill = primary ? _accentBrush : _surfaceBrush;
        dc.DrawRectangle(fill, null, rect, 8, 8);
        dc.DrawText(fmt, new Point(rect.Left + 12, rect.Top + 6));

        // The drawn rectangle is reported back so the caller can hit-test clicks against it.
        hitRect = rect;
    }

    private void RenderCard(DrawingContext dc, Rect cardRect, IntroStep step)
    {
        dc.DrawRectangle(_surfaceBrush, _cardBorderPen, cardRect, 12, 12);

        var x = cardRect.Left + CardPadding;
        var y = cardRect.Top + CardPadding;
        var cardW = cardRect.Width - CardPadding * 2;

        var title = new FormattedText(step.Title, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, KiwiStyle.UITypeface, 15, _accentBrush)
        { MaxTextWidth = cardW };
        dc.DrawText(title, new Point(x, y));
        y += title.Height + 8;

        var desc = new FormattedText(step.Description, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, KiwiStyle.NormalTypeface, 13, _textBrush)
        { MaxTextWidth = cardW };
        dc.DrawText(desc, new Point(x, y));
    }

    private void RenderNavButtons(DrawingContext dc, Rect bounds)
    {
        // The counter, Back and Next share one row 52 pixels above the bottom, with the buttons 80
        // pixels either side of the centre.
        var y = bounds.Height - 52;
        var cx = bounds.Width / 2;

        // Shows the step number counting from 1, e.g. "3 / 5" on the third of five steps.
        var counter = new FormattedText($"{_currentStep + 1} / {_steps.Length}",
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            KiwiStyle.NormalTypeface, 13, _secondaryBrush);
        dc.DrawText(counter, new Point(cx - counter.Width / 2, y + 6));

        var nextLabel = _currentStep == _steps.Length - 1 ? "Finish" : "Next →";
        RenderButton(dc, nextLabel, cx + 80, y, true, out _nextBtnRect);

        if (_currentStep > 0)
            RenderButton(dc, "← Back", cx - 80, y, false, out _backBtnRect);
        else
            _backBtnRect = default;

        var skipFmt = new FormattedText("Skip tour",
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            KiwiStyle.NormalTypeface, 11, _secondaryBrush);
        var skipX = bounds.Width - skipFmt.Width - CardPadding;
        dc.DrawText(skipFmt, new Point(skipX, 12));
        // The skip hit area extends 4 pixels past the text on each side to make the small label
        // easier to click.
        _skipBtnRect = new Rect(skipX - 4, 8, skipFmt.Width + 8, skipFmt.Height + 8);
    }

    private void RenderWelcome(DrawingContext dc, Rect bounds)
    {
        dc.DrawRectangle(_bgBrush, null, new Rect(bounds.Size));

        var cx = bounds.Width / 2;
        var cy = bounds.Height / 2;

        // A fixed 400x220 card is centred; its text lines are stacked and centred horizontally.
        var cardW = 400.0;
        var cardH = 220.0;
        var cardRect = new Rect(cx - cardW / 2, cy - cardH / 2, cardW, cardH);
        dc.DrawRectangle(_surfaceBrush, _cardBorderPen, cardRect, 12, 12);

        var y = cardRect.Top + CardPadding;

        var title = new FormattedText("Welcome to Tortarix!",
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            KiwiStyle.UITypeface, 18, _textBrush);
        dc.DrawText(title, new Point(cx - title.Width / 2, y));
        y += title.Height + 12;

        var hint = new FormattedText("A quick tour to get you composing in no time.",
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            KiwiStyle.NormalTypeface, 13, _secondaryBrush);
        dc.DrawText(hint, new Point(cx - hint.Width / 2, y));
        y += hint.Height + 20;

        var linkText = "View keyboard shortcuts";
        var linkFmt = new FormattedText(linkText,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, KiwiStyle.NormalTypeface, 13, _accentBrush);
        var linkX = cx - linkFmt.Width / 2;
        var linkY = y;
        dc.DrawText(linkFmt, new Point(linkX, linkY));
        dc.DrawLine(
            KiwiStyle.MakePen(KiwiPalette.Active.Accent, 1),
            new Point(linkX, linkY + linkFmt.Height),
            new Point(linkX + linkFmt.Width, linkY + linkFmt.Height));
        // The extra 4 pixels of height take in the underline drawn at the text's bottom edge.
        _shortcutsLinkRect = new Rect(linkX, linkY, linkFmt.Width, linkFmt.Height + 4);
        y += linkFmt.Height + 24;

        RenderButton(dc, "Start Tour →", cx, y, true, out _startBtnRect);
    }

    private static int _brushGen = -1;
    private static ISolidColorBrush _bgBrush = null!;
    private static ISolidColorBrush _surfaceBrush = null!;
    private static ISolidColorBrush _textBrush = null!;
    private static ISolidColorBrush _secondaryBrush = null!;
    private static ISolidColorBrush _accentBrush = null!;
    private static IPen _accentPen = null!;
    private static IPen _cardBorderPen = null!;
}
