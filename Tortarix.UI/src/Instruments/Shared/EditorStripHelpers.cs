/*
 * Builds the controls for an instrument editor's toolbar strips: icon toggles, a ghost-note source
 * picker, mode button rows, preset pickers, labels and separators, plus a routing row for
 * generated-MIDI tracks. The static helpers only construct controls and wire callbacks. Callers
 * own the state and push changes back, for example by calling UpdateModeButtons with the arrays
 * that BuildModeButtons returned, or by calling the Refresh delegate the ghost picker returns.
 * GeneratedMidiRoutingStrip keeps a track's generated-MIDI destination property and the routing
 * service's capture flag in step through a destination combo and a capture checkbox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Studio.Projects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Shared
{
    internal static class EditorStripHelpers
    {
        /// <summary>
        /// The callback is attached straight to Toggled. Unlike the audition and natural-feel
        /// toggles, it runs even while the toggle's SuppressEvents flag is set.
        /// </summary>
        public static KiwiIconToggle BuildContourToggle(Action<bool> onToggled)
        {
            var toggle = new KiwiIconToggle
            {
                Icon = "∿",
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(toggle, "Contour — draw a melody shape and generate notes that follow it");
            toggle.Toggled += onToggled;
            return toggle;
        }

        public static KiwiIconToggle BuildAuditionLoopToggle(Action<bool> onToggled)
        {
            var toggle = new KiwiIconToggle
            {
                Icon = "↻",
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(toggle, "Audition — loop 4 bars from the playback cursor on this track so you can swap instruments and hear them in context");
            // The callback is skipped while SuppressEvents is set. Code that sets the toggle's
            // state with that flag raised therefore does not start or stop audition again.
            toggle.Toggled += (bool isOn) =>
            {
                if (!toggle.SuppressEvents) { onToggled(isOn); }
            };
            return toggle;
        }

        public static KiwiIconToggle BuildFxToggle(Action<bool> onToggled, ref bool suppressFlag)
        {
            var toggle = new KiwiIconToggle
            {
                Icon = "LIVE",
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(toggle, "Natural feel — adds tiny timing and velocity variations so notes sound human");
            // The same SuppressEvents gate as the audition toggle applies. The suppressFlag
            // parameter is not read by this method.
            toggle.Toggled += (bool isOn) =>
            {
                if (!toggle.SuppressEvents) { onToggled(isOn); }
            };
            return toggle;
        }

        /// <summary>
        /// Returns the combo together with its Refresh function. Callers call Refresh again when
        /// the current track or the track list changes, because the items are a snapshot built from
        /// getTracks and CurrentTrack.
        /// </summary>
        public static (KiwiComboBox Combo, Action Refresh) BuildGhostSourcePicker(
            CompositionService compositionService,
            Func<IReadOnlyList<Track>> getTracks)
        {
            // Captured by both Refresh and the SelectionChanged handler. It stops the clearing and
            // reselection inside Refresh from writing a source back to the composition service.
            bool suppressEvent = false;
            var combo = new KiwiComboBox
            {
                FontSize = 13,
                MinWidth = 130,
                VerticalAlignment = VerticalAlignment.Center,
                PlaceholderText = "Ghost notes…",
            };
            ToolTip.SetTip(combo, "Choose where ghost notes come from — harmony chords or another track (call and response)");

            void Refresh()
            {
                suppressEvent = true;
                combo.Items.Clear();

                // A null Tag marks the harmony choice. The SelectionChanged handler turns any item
                // without a string Tag into SetGhostNoteSource(null).
                ComboBoxItem harmonyItem = new ComboBoxItem { Content = "Harmony chords", Tag = null };
                combo.Items.Add(harmonyItem);

                Track? activeTrack = compositionService.CurrentTrack;
                string? currentSource = activeTrack?.GhostNoteSourceTrackId;
                // Harmony is preselected only when the current track has no source id. Otherwise
                // the loop must find the matching track.
                ComboBoxItem? selected = currentSource is null ? harmonyItem : null;

                IReadOnlyList<Track> tracks = getTracks();

                foreach (Track t in tracks)
                {
                    // The active track is left out so it cannot be chosen as its own ghost source.
                    // For example, with tracks A, B and C, active B and source C, the items are
                    // Harmony, A and C, and C is selected.
                    if (activeTrack is not null && t.Id == activeTrack.Id)
                    {
                        continue;
                    }
                    var item = new ComboBoxItem { Content = t.Name, Tag = t.Id };
                    combo.Items.Add(item);
                    if (t.Id == currentSource)
                    {
                        selected = item;
                    }
                }

                // If the stored source id matches no listed track, the UI falls back to showing
                // Harmony. Because events are suppressed here, the service's stored source is not
                // changed by this.
                combo.SelectedItem = selected ?? harmonyItem;
                suppressEvent = false;
            }

            combo.SelectionChanged += (object? _, SelectionChangedEventArgs _) =>
            {
                if (suppressEvent)
                {
                    return;
                }
                if (combo.SelectedItem is ComboBoxItem item && item.Tag is string sourceId)
                {
                    compositionService.SetGhostNoteSource(sourceId);
                }
                else
                {
                    compositionService.SetGhostNoteSource(null);
                }
            };

            // This fills the combo once before it is returned, so it starts in sync with the
            // current track.
            Refresh();
            return (combo, Refresh);
        }

        public static KiwiIconToggle BuildGuideToggle(EditorGridPanel grid)
        {
            // The guide toggle starts checked and has a chevron. Its callback writes
            // grid.ShowGuides each time Toggled fires.
            return BuildStandardToggle("≡", true, "Show note guides — scale focus, melody hints, chord emphasis (G)",
                isChecked => grid.ShowGuides = isChecked, hasChevron: true);
        }

        public static KiwiIconToggle BuildVelocityLaneToggle(EditorGridPanel grid)
        {
            return BuildStandardToggle("◢", false, "Velocity lane — drag under the grid to shape how hard notes hit; hold Shift to draw a ramp",
                isChecked => grid.ShowVelocityLane = isChecked, hasChevron: false);
        }

        /// <summary>
        /// Produces two strips the caller places itself. The compose strip holds the instrument
        /// group, a separator, then the ripple, guide and velocity-lane tools. The sound-design
        /// strip holds an optional tone label, the tone panel and the effects toggle.
        /// </summary>
        public static EditorHeaderParts BuildHeaderRow(
            Control instrumentSelector,
            KiwiIconToggle auditionLoopToggle,
            string toneLabel,
            StackPanel tonePanel,
            KiwiIconToggle effectsToggle,
            KiwiIconToggle rippleToggle,
            KiwiIconToggle guideToggle,
            KiwiIconToggle velocityLaneToggle)
        {
            var composeStrip = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(12, 4, 12, 4),
            };

            StackPanel instGroup = MakeToolbarGroup(instrumentSelector, auditionLoopToggle);
            composeStrip.Children.Add(instGroup);
            composeStrip.Children.Add(MakeToolbarSeparator());

            StackPanel toolsGroup = MakeToolbarGroup(rippleToggle, guideToggle, velocityLaneToggle);
            composeStrip.Children.Add(toolsGroup);

            var soundDesignStrip = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // An empty or null toneLabel adds no TextBlock, so the tone panel sits first in the
            // strip.
            if (!string.IsNullOrEmpty(toneLabel))
            {
                soundDesignStrip.Children.Add(new TextBlock
                {
                    Text = toneLabel,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 13,
                    Foreground = Brush.Parse(KiwiPalette.SubText0),
                    Margin = new Thickness(8, 0, 4, 0),
                });
            }
            soundDesignStrip.Children.Add(tonePanel);
            soundDesignStrip.Children.Add(effectsToggle);

            return new EditorHeaderParts
            {
                ComposeStrip = composeStrip,
                SoundDesignStrip = soundDesignStrip,
            };
        }

        /// <summary>
        /// The returned Buttons array is index-aligned with modes. UpdateModeButtons relies on that
        /// pairing to highlight the active mode.
        /// </summary>
        public static (StackPanel Panel, Button[] Buttons) BuildModeButtons<T>(
            T[] modes,
            Func<T, string> getLabel,
            Action<T> onSelect,
            Func<T, string?>? getTooltip = null)
        {
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(8, 0, 0, 0),
            };

            var result = new Button[modes.Length];
            for (int i = 0; i < modes.Length; i++)
            {
                // Copying into a loop-local gives each Click closure its own mode. A closure over
                // i would see the index's final value.
                T mode = modes[i];
                var btn = new Button
                {
                    Content = getLabel(mode),
                    Focusable = false,
                    FontSize = 13,
                    Padding = new Thickness(10, 4),
                    CornerRadius = new CornerRadius(8),
                    Background = Brush.Parse(KiwiPalette.Surface),
                    Foreground = Brush.Parse(KiwiPalette.Text),
                };
                // A null tooltip, or a null getTooltip delegate, leaves the button without a tip.
                string? tooltip = getTooltip?.Invoke(mode);
                if (tooltip is not null) { ToolTip.SetTip(btn, tooltip); }

                btn.Click += (_, _) => onSelect(mode);
                result[i] = btn;
                buttons.Children.Add(btn);
            }

            return (buttons, result);
        }

        public static KiwiComboBox BuildPresetPicker<T>(
            IReadOnlyList<T> presets,
            Func<T, string> getName,
            Action<T> onSelected,
            Action? onAfterSelect = null,
            string? placeholder = null)
        {
            var combo = new KiwiComboBox
            {
                FontSize = 13,
                MinWidth = 140,
                VerticalAlignment = VerticalAlignment.Center,
                PlaceholderText = placeholder,
            };

            foreach (T preset in presets)
            {
                // Each preset object itself is stored in Tag. The selection handler reads it back
                // by pattern match instead of by index.
                combo.Items.Add(new ComboBoxItem { Content = getName(preset), Tag = preset });
            }
            // The placeholder "No presets" item has no Tag, so selecting it fails the Tag: T match
            // and calls neither callback.
            if (presets.Count == 0)
            {
                combo.Items.Add(new ComboBoxItem { Content = "No presets", IsEnabled = false });
            }

            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is ComboBoxItem { Tag: T preset })
                {
                    onSelected(preset);
                    // onAfterSelect runs only after onSelected, and only for a real preset item.
                    onAfterSelect?.Invoke();
                }
            };

            return combo;
        }

        public static KiwiIconToggle BuildRippleToggle(EditorGridPanel grid)
        {
            // The toggle writes into the note grid's interaction settings rather than onto the
            // grid panel itself. It starts unchecked.
            return BuildStandardToggle("⇄", false, "Ripple resize — growing or shrinking a note shifts all later notes to keep them contiguous",
                isChecked => grid.NoteGrid.Interaction.RippleResize = isChecked);
        }

        public static string FormatSnapLabel(long snapTicks, long drawDuration)
        {
            // When SequencerClock has no name for a tick count, the raw number is shown. For
            // example, a snap with no label and 100 ticks appears as "Snap: 100".
            string snapLabel = SequencerClock.DurationLabel(snapTicks) ?? snapTicks.ToString();
            string drawLabel = SequencerClock.DurationLabel(drawDuration) ?? drawDuration.ToString();
            return $"Duration: {drawLabel}  |  Snap: {snapLabel}";
        }

        public static StackPanel MakeToolbarGroup(params Control[] controls)
        {
            var group = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
            };
            foreach (var c in controls) { group.Children.Add(c); }
            return group;
        }

        public static Border MakeToolbarSeparator()
        {
            // A 1-pixel-wide Border stretched to the row's height acts as a vertical divider. The
            // vertical margin of 6 keeps it shorter than the controls beside it.
            return new Border
            {
                Width = 1,
                Background = Brush.Parse(KiwiPalette.Active.Border),
                Margin = new Thickness(4, 6),
                VerticalAlignment = VerticalAlignment.Stretch,
            };
        }

        public static TextBlock StripLabel(string text)
        {
            // Unlike StripRow, this keeps the header's margin override on the label itself,
            // because the label stands alone.
            TextBlock label = KiwiStyle.SectionHeader(text);
            label.Margin = new Thickness(12, 6, 0, 4);
            return label;
        }

        public static StackPanel StripRow(string text, Control extra)
        {
            // The label's own margin is zeroed and the same outer margin is moved onto the row, so
            // the label and the extra control line up together.
            TextBlock label = KiwiStyle.SectionHeader(text);
            label.Margin = new Thickness(0);
            label.VerticalAlignment = VerticalAlignment.Center;
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(12, 6, 0, 4),
                Children = { label, extra },
            };
        }

        public static void UpdateModeButtons<T>(Button[] buttons, T[] modes, T activeMode)
        {
            // Iterates over buttons and indexes modes with the same i, so modes must have at least
            // as many entries as buttons. Only the button whose mode Equals activeMode gets the
            // Primary background.
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].Background = modes[i]!.Equals(activeMode)
                    ? Brush.Parse(KiwiPalette.Primary)
                    : Brush.Parse(KiwiPalette.Surface);
            }
        }

        public static void UpdateModeButtons<T>(
            Button[] buttons,
            T[] modes,
            T activeMode,
            Func<T, Articulation> articulationMapper,
            Track? track,
            IInstrumentCapabilities capabilities)
        {
            // Capabilities are asked only when there is a track with a non-empty instrument id.
            // Otherwise supported stays null.
            IReadOnlySet<Articulation>? supported = track is not null && !string.IsNullOrEmpty(track.InstrumentId)
                ? capabilities.GetSupportedArticulations(track)
                : null;

            for (int i = 0; i < buttons.Length; i++)
            {
                Articulation art = articulationMapper(modes[i]);
                // A null or empty set enables every button. For example, if the set is {A} and
                // modes map to A and B, the B button is disabled and drawn at 0.4 opacity, while A
                // stays enabled.
                bool isEnabled = supported is null || supported.Count == 0 || supported.Contains(art);

                buttons[i].IsEnabled = isEnabled;
                buttons[i].Opacity = isEnabled ? 1.0 : 0.4;
                // Highlighting is independent of enablement, so the active mode can be shown
                // highlighted while its button is disabled.
                buttons[i].Background = modes[i]!.Equals(activeMode)
                    ? Brush.Parse(KiwiPalette.Primary)
                    : Brush.Parse(KiwiPalette.Surface);
            }
        }

        private static KiwiIconToggle BuildStandardToggle(string icon, bool initialChecked, string tooltip, Action<bool> onChanged, bool hasChevron = false)
        {
            var toggle = new KiwiIconToggle
            {
                Icon = icon,
                IsChecked = initialChecked,
                HasChevron = hasChevron,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(toggle, tooltip);
            toggle.Toggled += onChanged;
            return toggle;
        }
    }

    /// <summary>
    /// Inspector row for a generated-MIDI track: pick a destination voice, and optionally capture
    /// the bus into that track as real, editable notes.
    /// </summary>
    internal sealed class GeneratedMidiRoutingStrip : Border
    {
        /// <summary>
        /// Every handler reads and writes routing state for this one track.
        /// </summary>
        private readonly Track _source;
        private readonly GeneratedMidiRoutingService _routing;
        private readonly List<Track> _destinations;
        private readonly KiwiComboBox _destinationCombo;
        private readonly CheckBox _captureToggle;

        public GeneratedMidiRoutingStrip(Track source, ProjectService projectService, GeneratedMidiRoutingService routing)
        {
            _source = source;
            _routing = routing;
            // Candidate destinations are snapshotted at construction: every other track that has a
            // non-empty instrument id. Tracks added later do not appear until the strip is
            // rebuilt.
            _destinations = projectService.Project.Tracks
                .Where(t => t != source && !string.IsNullOrEmpty(t.InstrumentId))
                .ToList();

            Background = Brush.Parse(KiwiPalette.Active.Surface);
            BorderBrush = Brush.Parse(KiwiPalette.Active.Border);
            BorderThickness = new Thickness(0, 1, 0, 0);
            Padding = new Thickness(12, 6);

            // The combo must exist before SyncCaptureEnabled reads its SelectedIndex. The checkbox
            // must exist before SyncCaptureEnabled sets its state.
            _destinationCombo = BuildDestinationCombo();
            _captureToggle = BuildCaptureToggle();
            // If the routing service reports capturing while no destination is selected,
            // unchecking here raises the checkbox handler, which turns capture off in the service.
            SyncCaptureEnabled();

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    Label("Generated MIDI →"),
                    _destinationCombo,
                    _captureToggle,
                },
            };
            Child = row;
        }

        private KiwiComboBox BuildDestinationCombo()
        {
            var combo = new KiwiComboBox { MinWidth = 160 };
            // Combo index 0 is "Off", and index n maps to _destinations[n - 1].
            combo.Items.Add("Off");
            foreach (Track t in _destinations) { combo.Items.Add(t.Name); }

            string currentId = _source.Properties.Get(TrackProperties.GeneratedMidiDestination, "");
            int selectedIndex = _destinations.FindIndex(t => t.Id == currentId);
            // For example, with destinations [P, Q] and a stored id equal to Q's, FindIndex
            // returns 1 and the combo selects index 2. An empty or unknown stored id selects Off.
            combo.SelectedIndex = selectedIndex >= 0 ? selectedIndex + 1 : 0;

            combo.SelectionChanged += (_, _) =>
            {
                int index = combo.SelectedIndex;
                // Choosing Off, or clearing the selection to -1, removes the destination property
                // and stops capture. A destination cannot be unset while capture stays on.
                if (index <= 0)
                {
                    _source.Properties.Remove(TrackProperties.GeneratedMidiDestination);
                    _routing.SetCapturing(_source, false);
                }
                else
                {
                    _source.Properties.Set(TrackProperties.GeneratedMidiDestination, _destinations[index - 1].Id);
                }
                // Runs after the property change, so the checkbox's enabled state follows the new
                // selection.
                SyncCaptureEnabled();
            };
            return combo;
        }

        private CheckBox BuildCaptureToggle()
        {
            var toggle = new CheckBox
            {
                Content = "Capture to notes",
                FontSize = 13,
                Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextPrimary),
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = _routing.IsCapturing(_source),
            };
            // A null IsChecked (indeterminate) is treated as off.
            toggle.IsCheckedChanged += (_, _) => _routing.SetCapturing(_source, toggle.IsChecked ?? false);
            return toggle;
        }

        private void SyncCaptureEnabled()
        {
            // Index 0 is Off, so only a real destination allows capture. Losing the destination
            // also clears the check.
            bool hasDestination = _destinationCombo.SelectedIndex > 0;
            _captureToggle.IsEnabled = hasDestination;
            if (!hasDestination) { _captureToggle.IsChecked = false; }
        }

        private static TextBlock Label(string text) =>
            new()
            {
                Text = text,
                FontSize = 13,
                Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
                VerticalAlignment = VerticalAlignment.Center,
            };
    }
}
