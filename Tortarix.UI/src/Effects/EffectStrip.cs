/*
 * Builds a horizontally scrolling effect rack for the current track's placement in the current
 * section. It creates one compact card and view model per catalog slot once, then shows only the
 * enabled ones: in recommended order with category headers, or in the track's stored manual order.
 * Card, popup and picker edits go through OnCardChanged. That method writes settings into the
 * placement and pushes them to the audio engine when the track has a positive native id. Bus
 * messages for track, section and project changes reload every view model and rebuild the panel.
 * While auto-order is off, pointer handlers swap slots in the track's stored order.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Media;
using Tortarix.Audio.Effects;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Effects;
using Tortarix.Sequencer.Model;
using Tortarix.Projects;
using Tortarix.Core.Effects;
using Tortarix.Core;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Playback.Engine;
using Tortarix.UI.Instruments.Shared;
using System.Collections.Generic;
using System.Linq;

namespace Tortarix.UI.Effects;

/// <summary>
/// Horizontal effect rack — compact cards with drag-to-reorder and pop-up detail editor.
/// </summary>
internal sealed class EffectStrip : UserControl
{
    /// <summary>
    /// Minimum horizontal pointer travel, in panel units, before a press turns into a swap. It
    /// applies again after each swap, because _dragStart then moves to the pointer.
    /// </summary>
    private const double DragThreshold = 8.0;

    private readonly AudioEffectService _effectService;
    private readonly CompositionService _compositionService;
    private readonly TransportService _transport;
    private readonly IMessageBus _bus;
    /// <summary>
    /// Both dictionaries are filled once in the constructor from the catalog. Later code indexes
    /// them with [slot] and relies on every catalog slot being present in both.
    /// </summary>
    private readonly Dictionary<AudioEffectSlot, EffectCompactCard> _cards = new();
    private readonly Dictionary<AudioEffectSlot, EffectCardViewModel> _vms = new();
    private readonly StackPanel _cardPanel;
    private readonly EffectAddCard _addButton;
    private readonly CheckBox _autoOrderToggle;

    // Drag state
    private AudioEffectSlot? _dragSlot;
    /// <summary>
    /// Position in _cardPanel coordinates where the press happened or where the last swap took
    /// place.
    /// </summary>
    private Point _dragStart;

    // Picker + popup
    private EffectPicker? _picker;
    private EffectPopup? _popup;

    public EffectStrip(AudioEffectService effectService, CompositionService compositionService, TransportService transport, IMessageBus bus)
    {
        _effectService = effectService;
        _compositionService = compositionService;
        _transport = transport;
        _bus = bus;

        // Build one card per descriptor (all hidden initially)
        foreach (var desc in EffectCatalog.All)
        {
            var vm = new EffectCardViewModel(desc);
            _vms[desc.Slot] = vm;

            var card = new EffectCompactCard(vm);
            // Activation and an explicit open request both open the same detail popup. Bypass has
            // its own path because it only changes engine state, not the stored settings.
            card.ParameterChanged += () => OnCardChanged(desc.Slot);
            card.Activated += () => ShowDetailPopup(desc.Slot);
            card.OpenRequested += () => ShowDetailPopup(desc.Slot);
            card.BypassToggled += () => OnBypassChanged(desc.Slot);
            _cards[desc.Slot] = card;
        }

        // Auto-order toggle
        _autoOrderToggle = new CheckBox
        {
            IsChecked = true,
            Content = "Auto",
            FontSize = 11,
            Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        };
        ToolTip.SetTip(_autoOrderToggle, "Effects are processed left to right.\nAuto-order places them in the recommended mixing order.");
        // Setting IsChecked in LoadFromModel also raises this when the value differs.
        // OnAutoOrderChanged then runs against the current track and rebuilds the panel.
        _autoOrderToggle.IsCheckedChanged += (_, _) => OnAutoOrderChanged();

        // Card panel (holds compact cards in order)
        _cardPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };

        // "+" card
        _addButton = new EffectAddCard { VerticalAlignment = VerticalAlignment.Center };
        _addButton.Clicked += ShowPicker;

        var container = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(12, 4, 12, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        StripPanel = container;

        var label = KiwiStyle.SectionHeader("Effects");
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(0);

        container.Children.Add(label);
        container.Children.Add(_autoOrderToggle);
        container.Children.Add(_cardPanel);
        container.Children.Add(_addButton);

        // Wrap in ScrollViewer for horizontal scrolling
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = StripPanel
        };
        // Vertical scrolling is disabled, so the strip scrolls only sideways once the cards exceed
        // the available width.
        Content = scroller;

        // Drag support on the card panel
        _cardPanel.PointerPressed += OnCardPanelPointerPressed;
        _cardPanel.PointerMoved += OnCardPanelPointerMoved;
        _cardPanel.PointerReleased += OnCardPanelPointerReleased;

        // Track changed — reload effects
        bus.Subscribe<Projects.TrackChangedMessage>(msg =>
        {
            // Track changes without a section are ignored, leaving the cards as they were.
            if (msg.Section is not null) LoadFromModel(msg.Track, msg.Section);
        });

        // Section changed — composition context switched, reload for new section
        bus.Subscribe<Projects.SectionChangedMessage>(msg =>
        {
            if (msg.Track is not null) LoadFromModel(msg.Track, msg.Section);
        });

        // Project loaded — reload for the current track and section
        bus.Subscribe<Projects.ProjectLoadedMessage>(_ => LoadCurrent());
    }

    /// <summary>The strip's inner panel holding the header, toggle, cards and add card.</summary>
    internal StackPanel StripPanel { get; }

    /// <summary>The active pattern editor — supplies the audition range.</summary>
    internal IPatternEditor? ActiveEditor { get; set; }

    // =========================================================================
    // Drag-to-reorder

    private EffectCompactCard? FindCardAt(Point panelPos)
    {
        // Only X is tested because the panel is a single horizontal row. Hidden cards and cards
        // not currently in _cardPanel are skipped. A point in the spacing gap between cards
        // returns null.
        foreach (var (_, card) in _cards)
        {
            if (!card.IsVisible || card.Parent != _cardPanel) continue;
            var bounds = card.Bounds;
            if (panelPos.X >= bounds.Left && panelPos.X < bounds.Right)
                return card;
        }
        return null;
    }

    private List<AudioEffectSlot> GetCurrentOrder(Track track)
    {
        // A copy is returned so callers can swap entries and assign the list back as EffectOrder.
        // Without a stored order, the enabled slots come in dictionary enumeration order.
        var order = track.EffectOrder;
        if (order is { Count: > 0 })
            return new List<AudioEffectSlot>(track.EffectOrder!);

        // No stored order: all enabled effects
        return _vms
            .Where(kv => kv.Value.Enabled)
            .Select(kv => kv.Key)
            .ToList();
    }

    // =========================================================================
    // Load / Save

    private void LoadCurrent()
    {
        var track = _compositionService.CurrentTrack;
        var section = _compositionService.CurrentSection;
        if (track is not null && section is not null)
            LoadFromModel(track, section);
    }

    private void LoadFromModel(Track track, SectionRegion section)
    {
        // With no placement, every view model is loaded with null settings and nothing is sent to
        // the engine. Bypass is cleared on every load.
        var placement = _compositionService.FindPlacement(section, track);
        foreach (var (slot, vm) in _vms)
        {
            var settings = placement is not null ? TrackEffectRouter.GetEffect(track, slot, placement) : null;
            vm.Load(settings);
            vm.Bypassed = false;
            if (settings is not null && track.NativeTrackId > 0)
                _effectService.ApplyEffect(track.NativeTrackId, slot, settings);
        }

        // The toggle and badge are updated before the rebuild so the panel uses the final enabled
        // states and order mode.
        _autoOrderToggle.IsChecked = track.AutoEffectOrder;
        RefreshSidechainBadge(track);
        RebuildCardPanel();
    }

    private void RefreshSidechainBadge(Track track)
    {
        if (!_vms.TryGetValue(AudioEffectSlot.Compressor, out var vm)) return;
        // The compressor card shows an arrow plus the source track's name. The badge is empty when
        // the property is unset or names no existing track.
        var sourceId = track.Properties.Get<string>(TrackProperties.SidechainSource, "");
        if (string.IsNullOrEmpty(sourceId)) { vm.Badge = ""; return; }
        var source = _compositionService.Tracks.FirstOrDefault(t => t.Id == sourceId);
        vm.Badge = source is not null ? "↘ " + source.Name : "";
    }

    private void OnAutoOrderChanged()
    {
        var track = _compositionService.CurrentTrack;
        if (track is null) return;

        // IsChecked is nullable and only true counts as auto. Turning auto on discards the manual
        // order, so switching back to manual starts from the enabled-slot fallback in
        // GetCurrentOrder.
        track.AutoEffectOrder = _autoOrderToggle.IsChecked == true;
        if (track.AutoEffectOrder)
            track.EffectOrder = null;

        RebuildCardPanel();
    }

    private void OnBypassChanged(AudioEffectSlot slot)
    {
        var vm = _vms[slot];
        var track = _compositionService.CurrentTrack;
        if (track is null || track.NativeTrackId <= 0) return;

        // Sends a copy of the current settings whose Enabled comes from the bypass flag, to the
        // engine only. The placement is not touched, so LoadFromModel later restores the stored
        // state and clears Bypassed.
        var baseSettings = vm.ToSettings();
        var bypassed = new AudioEffectSettings
        {
            Slot = baseSettings.Slot,
            Enabled = !vm.Bypassed,
            PresetName = baseSettings.PresetName,
            Parameters = baseSettings.Parameters,
        };
        _effectService.ApplyEffect(track.NativeTrackId, slot, bypassed);
    }

    private void OnCardChanged(AudioEffectSlot slot)
    {
        var settings = _vms[slot].ToSettings();
        var track = _compositionService.CurrentTrack;
        var section = _compositionService.CurrentSection;
        if (track is null || section is null) return;

        // Write to the track's placement in the current section
        var style = _compositionService.FindPlacement(section, track);
        if (style is not null)
            style.Effects.Set(slot, settings);

        // Disabling an effect removes its automation lanes.
        if (!settings.Enabled && style is not null
            && style.AutomationLanes.RemoveAll(l => l.Slot == slot) > 0)
            _bus.Publish(new Projects.AutomationLanesChangedMessage());

        // Push to engine for real-time audio (skip for tracks without an engine id)
        if (track.NativeTrackId <= 0) return;

        _effectService.ApplyEffect(track.NativeTrackId, slot, settings);
    }

    // =========================================================================
    // Drag-to-reorder (remaining)

    private void OnCardPanelPointerMoved(object? sender, PointerEventArgs e)
    {
        // Does nothing unless a press started on a card. If the track disappears or auto-order is
        // switched on mid-drag, the drag is cancelled.
        if (_dragSlot is null) return;

        var track = _compositionService.CurrentTrack;
        if (track is null || track.AutoEffectOrder)
        {
            _dragSlot = null;
            return;
        }

        var pos = e.GetPosition(_cardPanel);
        // With a threshold of 8, a press at x=100 swaps only once the pointer reaches x≥108 or
        // x≤92.
        if (Math.Abs(pos.X - _dragStart.X) < DragThreshold) return;

        var target = FindCardAt(pos);
        if (target is null || target.VM.Slot == _dragSlot) return;

        var order = GetCurrentOrder(track);
        var fromIdx = order.IndexOf(_dragSlot.Value);
        var toIdx = order.IndexOf(target.VM.Slot);
        // An index is -1 when a slot is missing from the stored order, for example an enabled card
        // appended after it in the panel. Such moves are ignored.
        if (fromIdx < 0 || toIdx < 0) return;

        (order[fromIdx], order[toIdx]) = (order[toIdx], order[fromIdx]);
        track.EffectOrder = order;

        if (track.NativeTrackId > 0)
            _effectService.ApplyEffectOrder(track.NativeTrackId, order);

        // Resetting the start point means each further swap needs another DragThreshold of travel.
        _dragStart = pos;
        RebuildCardPanel();
    }

    private void OnCardPanelPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var track = _compositionService.CurrentTrack;
        // In auto-order mode presses are ignored, so reordering is possible only with a manual
        // order.
        if (track is null || track.AutoEffectOrder) return;

        var pos = e.GetPosition(_cardPanel);
        var card = FindCardAt(pos);
        if (card is null) return;

        _dragSlot = card.VM.Slot;
        _dragStart = pos;
    }

    private void OnCardPanelPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _dragSlot = null;
    }

    // =========================================================================
    // Card panel + Add button

    private void RebuildCardPanel()
    {
        _cardPanel.Children.Clear();
        var track = _compositionService.CurrentTrack;
        // With no current track the panel is laid out as auto order.
        var autoOrder = track?.AutoEffectOrder ?? true;

        var visible = _vms
            .Where(kv => kv.Value.Enabled && _cards.ContainsKey(kv.Key))
            .Select(kv => kv.Key)
            .ToList();

        // The toggle is hidden while no effect is enabled.
        _autoOrderToggle.IsVisible = visible.Count > 0;

        if (autoOrder)
        {
            // A header is added whenever a card's category differs from the previous card's. Its
            // left margin is 8 for every header after the first.
            visible.Sort((a, b) => a.RecommendedOrder().CompareTo(b.RecommendedOrder()));
            // Insert category headers between cards
            EffectCategory? lastCategory = null;
            foreach (var slot in visible)
            {
                var category = slot.GetCategory();
                if (category != lastCategory)
                {
                    _cardPanel.Children.Add(new TextBlock
                    {
                        Text = category.ToString().ToUpperInvariant(),
                        FontSize = 11,
                        Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.Accent),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(lastCategory is not null ? 8 : 0, 0, 2, 0),
                    });
                    lastCategory = category;
                }
                AddCardToPanel(_cards[slot]);
            }
        }
        else
        {
            var trackOrder = track?.EffectOrder;
            if (trackOrder is { Count: > 0 })
            {
                foreach (var slot in trackOrder)
                {
                    // Slots in the stored order that are now disabled or unknown are skipped.
                    // Enabled slots missing from the stored order are appended after it.
                    if (_vms.TryGetValue(slot, out var vm) && vm.Enabled)
                        AddCardToPanel(_cards[slot]);
                }
                // Example: stored [A,B] with A and C enabled shows A, then C.
                foreach (var slot in visible.Where(s => !trackOrder.Contains(s)))
                    AddCardToPanel(_cards[slot]);
            }
            else
            {
                foreach (var slot in visible)
                    AddCardToPanel(_cards[slot]);
            }
        }
    }

    private void AddCardToPanel(EffectCompactCard card)
    {
        // A control can have only one parent, so the card is detached from whatever panel holds it
        // before it is added here.
        if (card.Parent is Panel parent)
            parent.Children.Remove(card);
        _cardPanel.Children.Add(card);
    }

    // =========================================================================
    // Detail popup

    private void ShowDetailPopup(AudioEffectSlot slot)
    {
        if (!_cards.TryGetValue(slot, out var card)) return;

        // Close existing popup
        if (_popup is { IsOpen: true })
        {
            _popup.Close();
            _popup = null;
        }

        var vm = _vms[slot];
        var sectionName = _compositionService.CurrentSection?.Name ?? "";

        // Effect-specific hero: the Compressor's visualizer and sidechain panel,
        // the Sidekick's trigger row and curve editor, or a factory-made hero.
        Control? heroExtras = null;
        Control? heroOwnedControl = null;
        IReadOnlyCollection<int>? heroOwnedMacros = null;
        // The compressor and Sidekick heroes need a current track; without one, the slot falls
        // through to the factory. The owned macro indexes are passed as hiddenMacros so the popup
        // hides those controls.
        if (slot == AudioEffectSlot.Compressor && _compositionService.CurrentTrack is { } compTrack)
        {
            var visualizer = new CompressorVisualizer(vm, _effectService, compTrack);
            visualizer.ValueChanged += () => OnCardChanged(slot);
            heroOwnedControl = visualizer;
            heroOwnedMacros = visualizer.OwnedMacros;
            // The sidechain callback saves the settings, refreshes the compressor badge, then
            // rebuilds the panel so the card shows the new source.
            heroExtras = new SidechainPanel(compTrack, vm, _effectService, _compositionService,
                () => { OnCardChanged(slot); RefreshSidechainBadge(compTrack); RebuildCardPanel(); })
                .Build();
        }
        else if (slot == AudioEffectSlot.Sidekick && _compositionService.CurrentTrack is { } skTrack)
        {
            heroExtras = BuildSidekickExtras(skTrack);
            // Macro 0 selects the Sidekick curve, which the curve editor's visibility is tied to.
            heroOwnedMacros = new[] { 0 };
        }
        else if (EffectHeroFactory.TryCreate(slot, vm, out var hero))
        {
            hero.ValueChanged += () => OnCardChanged(slot);
            heroOwnedControl = (Control)hero;
            heroOwnedMacros = hero.OwnedMacros;
        }

        _popup = new EffectPopup(vm, () => OnCardChanged(slot), card, sectionName, _bus,
            extraRow: heroExtras, headerExtra: BuildAuditionButton(), hero: heroOwnedControl,
            hiddenMacros: heroOwnedMacros);
        // On close the field is cleared and the panel rebuilt, so cards enabled or disabled in the
        // popup appear or vanish.
        _popup.Closed += (_, _) =>
        {
            _popup = null;
            RebuildCardPanel();
        };
        _popup.Open();
    }

    /// <summary>
    /// Audition toggle for the popup opened from the strip: loops up to one bar from
    /// the cursor on the current track so effect tweaks can be heard in context.
    /// </summary>
    private KiwiIconToggle BuildAuditionButton()
    {
        // Starts checked if the transport is already playing.
        var toggle = new KiwiIconToggle
        {
            Icon = "↻",
            VerticalAlignment = VerticalAlignment.Center,
            IsChecked = _transport.IsPlaying,
        };
        ToolTip.SetTip(toggle, "Audition — loop one bar from the cursor on this track so you can hear effect tweaks in context");
        toggle.Toggled += _ =>
        {
            if (toggle.SuppressEvents) return;
            ToggleEffectAudition();
        };
        // SuppressEvents wraps the IsChecked update so the Toggled handler returns early and does
        // not toggle audition again when playback starts or stops elsewhere.
        void Sync() { toggle.SuppressEvents = true; toggle.IsChecked = true; toggle.SuppressEvents = false; }
        void SyncStop() { toggle.SuppressEvents = true; toggle.IsChecked = false; toggle.SuppressEvents = false; }
        _compositionService.PlaybackStarted += Sync;
        _compositionService.PlaybackStopped += SyncStop;
        // Unsubscribing on detach stops the service events from keeping closed popups' toggles
        // alive.
        toggle.DetachedFromVisualTree += (_, _) =>
        {
            _compositionService.PlaybackStarted -= Sync;
            _compositionService.PlaybackStopped -= SyncStop;
        };
        return toggle;
    }

    private void ToggleEffectAudition()
    {
        var track = _compositionService.CurrentTrack;
        if (track is null) return;

        long from = ActiveEditor?.GetFromTick() ?? 0;
        long stop = ActiveEditor?.GetStopAtTick() ?? 0;
        long bar = SequencerClock.TicksPerBar;
        // The length is stop minus from when that is positive and under one bar, otherwise one
        // bar. With no ActiveEditor both are 0, giving one bar from tick 0. A stop at or before
        // from also gives one bar.
        long len = (stop - from) is > 0 and var d && d < bar ? d : bar;

        _transport.ToggleAuditionLoop(track, from, len);
    }

    private Control BuildSidekickExtras(Track consumerTrack)
    {
        var skVm = _vms[AudioEffectSlot.Sidekick];
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(BuildSidekickTriggerRow(consumerTrack));
        // The editor is visible only while macro 0 selects the custom curve.
        var editor = new SidekickCurveEditor(skVm)
        {
            Margin = new Thickness(12, 4, 12, 12),
            IsVisible = IsSidekickCustomCurve(skVm.GetMacro(0)),
        };
        editor.ValueChanged += () => OnCardChanged(AudioEffectSlot.Sidekick);
        void OnSkChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(EffectCardViewModel.Macro0))
                editor.IsVisible = IsSidekickCustomCurve(skVm.GetMacro(0));
        }
        // The handler is removed before it is added, so re-attaching never subscribes twice.
        // Visibility is re-evaluated because macro 0 may have changed while the editor was
        // detached.
        editor.AttachedToVisualTree += (_, _) =>
        {
            skVm.PropertyChanged -= OnSkChanged;
            skVm.PropertyChanged += OnSkChanged;
            editor.IsVisible = IsSidekickCustomCurve(skVm.GetMacro(0));
        };
        // Detaching drops the subscription so the long-lived view model does not keep the editor
        // alive.
        editor.DetachedFromVisualTree += (_, _) => skVm.PropertyChanged -= OnSkChanged;
        panel.Children.Add(editor);
        return panel;
    }

    /// <summary>
    /// The macro is scaled by 6 and rounded, and only 6 counts as custom. For example, 0.95 gives
    /// 5.7, rounded to 6, which is custom; 0.9 gives 5.4, rounded to 5, which is not.
    /// </summary>
    private static bool IsSidekickCustomCurve(float curveMacro) =>
        (int)Math.Round(curveMacro * 6f) == 6;

    private Control BuildSidekickTriggerRow(Track consumerTrack)
    {
        // Index 0 is the free-running entry, and index i above 0 maps to otherTracks[i-1]. The
        // track list is a snapshot taken when the row is built.
        var otherTracks = _compositionService.Tracks.Where(t => t != consumerTrack).ToList();
        var combo = new KiwiComboBox { MinWidth = 160 };
        combo.Items.Add("Bar (free-running)");
        foreach (var t in otherTracks) combo.Items.Add(t.Name);

        var currentSourceId = consumerTrack.Properties.Get<string>(TrackProperties.SidekickDrumTriggerSource, "");
        var currentIdx = otherTracks.FindIndex(t => t.Id == currentSourceId);
        // A missing or unknown source id selects the free-running entry.
        combo.SelectedIndex = currentIdx >= 0 ? currentIdx + 1 : 0;
        combo.SelectionChanged += (_, _) =>
        {
            var idx = combo.SelectedIndex;
            // Index 0, or -1 when the selection is cleared, removes the property. The choice is
            // written straight to the track's properties without going through OnCardChanged.
            if (idx <= 0)
                consumerTrack.Properties.Remove(TrackProperties.SidekickDrumTriggerSource);
            else
            {
                var selectedTrack = otherTracks[idx - 1];
                consumerTrack.Properties.Set(TrackProperties.SidekickDrumTriggerSource, selectedTrack.Id);
            }
        };

        var label = new TextBlock { Text = "Trigger from", FontSize = 13, Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary), VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 0, 12, 12) };
        row.Children.Add(label);
        row.Children.Add(combo);
        return row;
    }

    // =========================================================================
    // Picker popup

    private void ShowPicker()
    {
        // A second click on the add card closes the open picker instead of opening another.
        if (_picker is { IsOpen: true })
        {
            _picker.Close();
            _picker = null;
            return;
        }

        _picker = new EffectPicker(_vms, slot =>
        {
            // Toggle enabled state
            var vm = _vms[slot];
            // Picking a slot toggles it. OnCardChanged stores the new state, which also drops
            // automation lanes when disabling. The detail popup then opens only for a slot that
            // was just enabled.
            vm.Enabled = !vm.Enabled;
            OnCardChanged(slot);
            RebuildCardPanel();

            // Close picker, then open detail popup for the toggled card
            _picker?.Close();

            if (vm.Enabled)
                ShowDetailPopup(slot);
        }, _addButton);
        _picker.Closed += (_, _) => _picker = null;
        _picker.Open();
    }
}
