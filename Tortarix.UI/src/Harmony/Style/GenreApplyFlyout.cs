/*
 * Shows a small confirmation popover next to a control, summarising what applying a genre profile
 * would set: the tempo, a key label and up to three signature instruments. The popover is built in
 * code, attached to the anchor and opened at once. Its Apply button closes the popover and hands
 * the profile to the caller's callback, while Skip only closes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Tortarix.Genre.Model;
using Tortarix.Theory.Core;

namespace Tortarix.UI.Harmony.Style;

/// <summary>Inline confirmation popover anchored to a control.</summary>
internal static class GenreApplyFlyout
{
    public static void TryShow(Control anchor, GenreProfile profile, Func<GenreProfile, System.Threading.Tasks.Task> applyDefaults)
    {
        // A null anchor returns before anything is built, so no popover appears.
        if (anchor is null) return;

        // The BPM shown is the midpoint of the tempo range. For example, a range of 120 to 140
        // shows 130.
        var avgTempo = (profile.TempoRange.min + profile.TempoRange.max) / 2;
        // When the profile lists no preferred scales, keyIndex stays 4, which the check below
        // turns into the "C Major" label.
        var keyIndex = 4; // default C major
        if (!profile.PreferredScales.IsEmpty)
        {
            // Only the first preferred scale is used, built on C. The sum of its first two steps
            // picks the label: steps 2 and 1 give 3, which is "A Minor", and steps 2 and 2 give 4,
            // which is "C Major". A pattern shorter than two steps keeps the default.
            var scale = profile.PreferredScales[0].Invoke(PitchClass.C);
            if (scale.StepPattern.Length >= 2)
                keyIndex = scale.StepPattern[0] + scale.StepPattern[1];
        }
        var keyName = keyIndex <= 3 ? "A Minor" : "C Major";

        var names = profile.SignatureInstruments.Take(3).Select(i => i.Name).ToList();

        var title = new TextBlock
        {
            Text = $"Apply {profile.Name} defaults?",
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#cdd6f4")),
            Margin = new Thickness(0, 0, 0, 4)
        };

        var body = new StackPanel { Spacing = 2 };
        body.Children.Add(new TextBlock { Text = $"BPM: {avgTempo}", Foreground = new SolidColorBrush(Color.Parse("#a6adc8")) });
        body.Children.Add(new TextBlock { Text = $"Key: {keyName}", Foreground = new SolidColorBrush(Color.Parse("#a6adc8")) });
        if (names.Count > 0)
            body.Children.Add(new TextBlock { Text = $"Tracks: {string.Join(", ", names)}", Foreground = new SolidColorBrush(Color.Parse("#a6adc8")), TextWrapping = TextWrapping.Wrap, MaxWidth = 220 });

        // The variable is declared before the buttons so that their click handlers can capture it.
        // It is assigned further down, before the popover can be shown and clicked.
        Flyout? flyout = null;

        var applyButton = new Button
        {
            Content = "Apply",
            Background = new SolidColorBrush(Color.Parse("#313244")),
            Foreground = new SolidColorBrush(Color.Parse("#cdd6f4"))
        };
        var skipButton = new Button
        {
            Content = "Skip",
            Background = new SolidColorBrush(Color.Parse("#1e1e2e")),
            Foreground = new SolidColorBrush(Color.Parse("#a6adc8"))
        };

        applyButton.Click += (_, _) =>
        {
            flyout?.Hide();
            // The returned task is discarded rather than awaited, so the popover has already
            // closed and the handler returns while the defaults are still being applied.
            _ = applyDefaults(profile);
        };
        skipButton.Click += (_, _) => flyout?.Hide();

        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0)
        };
        buttons.Children.Add(applyButton);
        buttons.Children.Add(skipButton);

        var content = new StackPanel
        {
            Spacing = 0,
            MinWidth = 180,
            Children = { title, body, buttons }
        };

        flyout = new Flyout
        {
            Content = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#181825")),
                BorderBrush = new SolidColorBrush(Color.Parse("#45475a")),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12),
                Child = content
            }
        };

        // The popover is attached to the anchor first, because ShowAttachedFlyout opens whichever
        // flyout is attached to the anchor at that moment.
        FlyoutBase.SetAttachedFlyout(anchor, flyout);
        FlyoutBase.ShowAttachedFlyout(anchor);
    }
}
