namespace Tortarix.UI.Instruments.Shared;

using System;
using System.Collections.Generic;

using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Instruments.Shared.ComposeTools;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

// Instrument-agnostic Generative Compose surface — the all-tools-at-once replacement for the
// Boilerplate/Resume/Improve dropdown tab set.
//
// A row of four icon-toggle BUTTONS (Boilerplate, Resume, Improve, Contour) sits below the
// collapsible "Generators" header. Clicking one transforms the content slot below into that
// tool's input pane. A second click on the same (active) button collapses the slot back to
// empty — so the panel is a button-driven accordion that defaults to closed.
//
// The panel doesn't know what's behind each tool. Boilerplate/Resume/Improve panes are
// supplied by an IComposePanes implementation (engine-aware, app-side); the Contour pane
// is supplied instrument-side via SetContourPane (since only some instruments consume
// the baked phrase Contour).
//
// Lifecycle is button-driven: the user picks a tool to open, works it, and re-clicks to close.
// Parents that track "which tool is active" (e.g. a minimap) can subscribe to PaneChanged.
internal sealed class GeneratorPanel : IGeneratorFeedback {
  // Click row buttons: pane, tooltip and icon path geometry for each compose tool.
  private static readonly (ComposePane pane, string tooltip, string geom)[] PeerMeta = {
    (ComposePane.Boilerplate, "Boilerplate — lay something down",      "M2,13 H14 M4,9 V13 M7,6 V13 M10,9 V13 M13,7 V13"),
    (ComposePane.Resume,      "Resume — pick up from the cursor",      "M3,8 V12 M3,12 H5 M7,10 H12 M10,7 L13,10 L10,13"),
    (ComposePane.Improve,     "Improve — make what's there better",    "M8,13 V3 M5,7 L8,4 L11,7 M3,11 L4,12 M12,11 L13,12"),
    (ComposePane.Contour,     "Contour — shape it",                    "M2,8 C4,4 6,12 8,8 C10,4 12,12 14,8"),
  };

  private readonly ContentControl _editorToolsSlot = new() { VerticalAlignment = VerticalAlignment.Stretch };
  private readonly Border _editorToolsSeparator;
  private readonly Border _errorStrip;
  private readonly TextBlock _errorLabel;
  private readonly KiwiIconToggle[] _peerButtons;
  private readonly ContentControl _paneHost;
  private readonly TextBlock _emptyHint;
  private readonly ProgressBar _progress;
  private readonly Panel _rewriteRow;
  private readonly StackPanel _variationsRow;
  private readonly List<KiwiSelectionBar> _variationBars = new();
  private readonly StackPanel _collapsibleBody;
  private readonly TextBlock _collapseChevron;
  private bool _collapsed;

  private IComposePanes? _composePanes;
  private Control? _contourPane;
  // Cached first-build of each pane. Panes live for the panel's lifetime — state like the
  // user's typed prompt or half-configured parameters survives closing/reopening the pane.
  private Control? _cachedBoilerplate, _cachedResume, _cachedImprove;
  private Action<int>? _pendingVariationPick;
  private Action? _pendingRewriteConfirm;
  private Action? _pendingRewriteCancel;

  /// <summary>The VM backing this panel's observable state (active workflow, busy flag,
  /// inline messages). Instruments bind it as `DataContext`; apps swap just the pane instances.</summary>
  public GeneratorPanelViewModel VM { get; } = new();

  /// <summary>Raised when the active pane changes — including on close (pane parameter = None).
  /// Hosts bind the minimap to this so markers only show while a generator is in use.</summary>
  public event Action<ComposePane>? PaneChanged;

  // KiwiCardShell(panel) > [chevron glyph (▼/▶) + "Generators" section header — clicking
  // anywhere on the row toggles the collapse] > [collapsible body: peer row + error strip +
  // pane host + progress + variations row + rewrite row].
  public Control Panel { get; }

  public GeneratorPanel() {
    _peerButtons = new KiwiIconToggle[PeerMeta.Length];
    _editorToolsSeparator = new Border {
      Width = 1,
      Margin = new Thickness(6, 4),
      Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Border),
      IsVisible = false,
    };
    // The slot and separator start hidden until SetEditorTools supplies a non-empty tool set.
    _editorToolsSlot.IsVisible = false;

    // Peer buttons sit directly in the row (no per-button bg wrapper) so the hover background
    // extends edge-to-edge across each peer's column.
    // Row padding still insets the first / last peer, but interior peers have no bg gaps.
    // Peer row = editor tools + separator + compose peers.
    var peerRow = new StackPanel {
      Orientation = Orientation.Horizontal,
      Spacing = 2,
      Margin = new Thickness(12, 4),
      VerticalAlignment = VerticalAlignment.Stretch,
      Children = { _editorToolsSlot, _editorToolsSeparator },
    };
    // The order of PeerMeta fixes both the button order and the index match used by OpenPane and
    // ClosePane, where _peerButtons[i] corresponds to PeerMeta[i].
    for (var i = 0; i < PeerMeta.Length; i++) {
      var meta = PeerMeta[i];
      var icon = new Avalonia.Controls.Shapes.Path {
        Data = Geometry.Parse(meta.geom),
        Stroke = Brush.Parse(global::Tortarix.UI.Core.Theme.KiwiPalette.Text),
        StrokeThickness = 1.5,
        StrokeLineCap = PenLineCap.Round,
        StrokeJoin = PenLineJoin.Round,
        Fill = null,
        Width = 16,
        Height = 16,
        Stretch = Stretch.Uniform,
      };
      var toggle = new KiwiIconToggle {
        IconContent = icon,
        IsChecked = false,
        VerticalAlignment = VerticalAlignment.Stretch,
      };
      ToolTip.SetTip(toggle, meta.tooltip);
      // The pane is copied into a local so each toggle's handler keeps its own pane value.
      var captured = meta.pane;
      toggle.Toggled += isOn => OnPeerToggled(captured, isOn);
      _peerButtons[i] = toggle;
      peerRow.Children.Add(toggle);
    }

    var peerRowWrapped = new Border {
      BorderBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Border),
      BorderThickness = new Thickness(0, 0, 0, 1),
      Child = peerRow,
    };

    // Minimal empty-state placeholder — just enough text so the reserved pane
    // region reads as "intentional empty" rather than "rendering broke". Replaced with
    // real pane content when a peer button opens a pane.
    _paneHost = new ContentControl { IsVisible = false };

    _emptyHint = new TextBlock {
      Text = "Pick a tool from the toolbar above to start composing.",
      FontSize = 13,
      Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
      TextWrapping = TextWrapping.Wrap,
      HorizontalAlignment = HorizontalAlignment.Center,
      TextAlignment = TextAlignment.Center,
      Margin = new Thickness(12, 12),
    };

    _errorLabel = new TextBlock {
      FontSize = 11,
      Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.Poor),
      TextWrapping = TextWrapping.Wrap,
    };
    _errorStrip = new Border {
      Background = KiwiStyle.MakeBrush(KiwiPalette.Active.Poor, 46), // semi-transparent red
      Padding = new Thickness(12, 6),
      IsVisible = false,
      Child = _errorLabel,
    };

    _progress = new ProgressBar {
      IsIndeterminate = true,
      Height = 2,
      IsVisible = false,
      Margin = new Thickness(0, 2, 0, 0),
    };

    var rewritePrompt = new TextBlock {
      FontSize = 11,
      Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.Neutral),
      TextWrapping = TextWrapping.Wrap,
      VerticalAlignment = VerticalAlignment.Center,
    };
    var replaceBtn = new Button {
      Content = "Replace",
      FontSize = 11,
      Margin = new Thickness(4, 0, 0, 0),
      Focusable = false,
      Background = KiwiStyle.MakeBrush(KiwiPalette.AccentBright),
      BorderBrush = KiwiStyle.MakeBrush(KiwiPalette.AccentBright),
      Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.Bg),
    };
    var cancelBtn = new Button { Content = "Cancel", FontSize = 11, Margin = new Thickness(4, 0, 0, 0), Focusable = false };
    // The callback runs before the row is hidden, because HideRewriteConfirm clears both pending
    // actions.
    replaceBtn.Click += (_, _) => { _pendingRewriteConfirm?.Invoke(); HideRewriteConfirm(); };
    cancelBtn.Click += (_, _) => { _pendingRewriteCancel?.Invoke(); HideRewriteConfirm(); };
    _rewriteRow = new StackPanel {
      Orientation = Orientation.Horizontal,
      Margin = new Thickness(12, 2),
      IsVisible = false,
      Children = { rewritePrompt, replaceBtn, cancelBtn },
    };
    // The prompt TextBlock is kept in Tag so ShowRewrite can set its text without a separate
    // field.
    _rewriteRow.Tag = rewritePrompt;

    _variationsRow = new StackPanel {
      Orientation = Orientation.Horizontal,
      Spacing = 4,
      Margin = new Thickness(12, 2),
      IsVisible = false,
    };

    // Pane-content stack. The wrapping Border's padding supplies the vertical inset around
    // the pane content; bottom padding doubles as a visual gap at the end of the panel.
    var paneContent = new StackPanel {
      Children = { _emptyHint, _paneHost, _progress, _variationsRow, _rewriteRow },
    };
    var paneContentWrapped = new Border(){
      Padding = new Thickness(0, 12, 0, 12),
      Child = paneContent
    };

    // Collapsible body — peer row + error strip + pane-content. The chevron+header strip (the
    // "header" that toggles collapse) is OUTSIDE this body so the header stays clickable when collapsed.
    _collapsibleBody = new() {
      Children = { peerRowWrapped, _errorStrip, paneContentWrapped }
    };

    _collapseChevron = new TextBlock {
      Text = "▼",
      FontSize = 13,
      Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(0, 0, 6, 0),
    };
    var sectionHeader = KiwiStyle.SectionHeader("Generators");
    sectionHeader.VerticalAlignment = VerticalAlignment.Center;
    sectionHeader.Margin = new Thickness(0);
    var collapseHeader = new Button {
      Focusable = false,
      Cursor = new Cursor(StandardCursorType.Hand),
      Background = Brushes.Transparent,
      BorderThickness = new Thickness(0),
      Padding = new Thickness(12, 6),
      HorizontalAlignment = HorizontalAlignment.Stretch,
      HorizontalContentAlignment = HorizontalAlignment.Left,
      Content = new StackPanel {
        Orientation = Orientation.Horizontal,
        Children = { _collapseChevron, sectionHeader },
      },
    };
    // This goes through the property rather than the field, so the body visibility and the chevron
    // change together.
    collapseHeader.Click += (_, _) => Collapsed = !_collapsed;
    var collapseHeaderWrapped = new Border {
      BorderBrush = KiwiStyle.MakeBrush(KiwiPalette.Active.Border),
      BorderThickness = new Thickness(0, 0, 0, 1),
      Child = collapseHeader,
    };

    // Panel shell: KiwiCardShell(VStack [collapse-header, collapsible-body]) so the header
    // stays clickable + visible even when the rest of the panel is collapsed. Collapse
    // state lives on `Collapsed`.
    var outer = new StackPanel { Children = { collapseHeaderWrapped, _collapsibleBody } };
    // ClipToBounds keeps content from drawing outside the card shell.
    Panel = new KiwiCardShell { Padding = new Thickness(0), ClipToBounds = true, Child = outer };
  }

  /// <summary>Whether the body region is currently collapsed. Bound externally by windows that
  /// want to expand-when-firing / collapse-when-done; the panel itself also toggles this on
  /// header click.</summary>
  public bool Collapsed {
    get => _collapsed;
    set {
      // Setting the current value again returns early and changes nothing visible.
      if (_collapsed == value) { return; }
      _collapsed = value;
      _collapsibleBody.IsVisible = !value;
      _collapseChevron.Text = value ? "▶" : "▼";
    }
  }

  /// <summary>Provide the engine-aware Boilerplate/Resume/Improve pane factory. Safe to call once
  /// per panel lifetime in practice — instruments call it from their constructor.</summary>
  public void SetComposePanes(IComposePanes panes) {
    _composePanes = panes;
    // Clear the pane cache so the next open picks up the new engine + param set cleanly;
    // stale engine refs would silently miss whatever the caller changed.
    _cachedBoilerplate = _cachedResume = _cachedImprove = null;
    // Only a compose pane built by the old provider is closed. An open Contour pane does not
    // depend on the provider and is left open.
    if (VM.ActivePane is ComposePane.Boilerplate or ComposePane.Resume or ComposePane.Improve) {
      ClosePane();
    }
  }

  /// <summary>Provide the engine-blind Contour pane, built by the instrument. Safe to call
  /// multiple times; re-calling replaces the pane on the next open. Passing null closes the
  /// Contour pane if it is currently open.</summary>
  public void SetContourPane(Control? contourPane) {
    _contourPane = contourPane;
    // Replacing a non-null contour pane while Contour is open keeps showing the old control until
    // the pane is reopened.
    if (VM.ActivePane == ComposePane.Contour && contourPane is null) { ClosePane(); }
  }

  /// <summary>Instrument-owned editor tools hosted in the same peer row as the compose
  /// toggles. Set after construction, hence a setter rather than a ctor param.</summary>
  public void SetEditorTools(Control? tools) {
    _editorToolsSlot.Content = tools;
    // Show only when at least one editor tool is present — instruments with no editor tools
    // leave the peer row showing just the compose toggles.
    var show = tools is not null && tools is not Panel { Children.Count: 0 };
    _editorToolsSlot.IsVisible = show;
    _editorToolsSeparator.IsVisible = show;
  }

  // ---- IGeneratorFeedback ---------------------------------------------------------------
  public void SetBusy(bool busy) { _progress.IsVisible = busy; }

  /// <summary>
  /// The error stays visible until ClearError is called. Opening or closing panes does not clear
  /// it.
  /// </summary>
  public void ShowError(string message) { _errorLabel.Text = message; _errorStrip.IsVisible = true; }

  /// <summary>
  /// Only the strip is hidden. The old text stays in the label until the next ShowError overwrites
  /// it.
  /// </summary>
  public void ClearError() { _errorStrip.IsVisible = false; }

  public void ShowRewrite(string message, Action onConfirm, Action onCancel) {
    // A second call replaces the message and both callbacks, and the earlier pair is dropped
    // without being invoked.
    if (_rewriteRow.Tag is TextBlock t) { t.Text = message; }
    _pendingRewriteConfirm = onConfirm;
    _pendingRewriteCancel = onCancel;
    _rewriteRow.IsVisible = true;
  }

  public void HideRewriteConfirm() {
    _rewriteRow.IsVisible = false;
    _pendingRewriteConfirm = null;
    _pendingRewriteCancel = null;
  }

  /// <summary>
  /// Each call rebuilds the row from scratch, so no earlier selection highlight carries over. A
  /// count of zero or less shows only the "Tries:" label. The buttons are numbered from 1 while
  /// onPick receives the index from 0: button "1" passes 0.
  /// </summary>
  public void ShowVariations(int count, Action<int> onPick) {
    _pendingVariationPick = onPick;
    _variationsRow.Children.Clear();
    _variationBars.Clear();
    var label = new TextBlock {
      Text = "Tries:", FontSize = 11,
      Foreground = KiwiStyle.MakeBrush(KiwiPalette.Active.TextSecondary),
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(0, 0, 4, 0),
    };
    _variationsRow.Children.Add(label);
    for (var i = 0; i < count; i++) {
      // A per-iteration copy gives each button its own index. Capturing the loop variable i
      // directly would make every button share one value.
      var idx = i; // capture for closure
      var bar = new Button { Content = $"{idx + 1}", FontSize = 11, Padding = new Thickness(8, 2), Focusable = false };
      var wrapped = new KiwiSelectionBar { Child = bar };
      // The highlight is applied before the callback runs, so the chosen bar is marked even if the
      // callback hides or rebuilds the row.
      bar.Click += (_, _) => { SelectVariation(idx); _pendingVariationPick?.Invoke(idx); };
      _variationBars.Add(wrapped);
      _variationsRow.Children.Add(wrapped);
    }
    _variationsRow.IsVisible = true;
  }

  public void HideVariations() {
    _variationsRow.IsVisible = false;
    _variationsRow.Children.Clear();
    _variationBars.Clear();
    _pendingVariationPick = null;
  }

  private void SelectVariation(int idx) {
    for (var i = 0; i < _variationBars.Count; i++) { _variationBars[i].IsActive = i == idx; }
  }

  private void OnPeerToggled(ComposePane pane, bool isOn) {
    if (!isOn) {
      // Un-click: the user dismissed the pane. Collapse the slot; no state reset —
      // controls stay alive so the user can re-open the same pane later with their prompt etc. intact.
      if (VM.ActivePane == pane) { ClosePane(); }
      return;
    }
    OpenPane(pane);
  }

  private void OpenPane(ComposePane pane) {
    // The active pane is set before the buttons are synced, so anything reading the VM during the
    // sync already sees the new pane.
    VM.ActivePane = pane;
    // Sync peer-button IsChecked for any peer whose state disagrees — guards against a future
    // pane-opener that bypasses the button visual (e.g. an external API that opens Resume directly).
    for (var i = 0; i < _peerButtons.Length; i++) {
      var isThis = PeerMeta[i].pane == pane;
      if (_peerButtons[i].IsChecked != isThis) {
        // Suppressing events while syncing keeps OnPeerToggled from firing for the button being
        // unchecked, which would otherwise close the pane that is being opened.
        _peerButtons[i].SuppressEvents = true;
        _peerButtons[i].IsChecked = isThis;
        _peerButtons[i].SuppressEvents = false;
      }
    }
    // Boilerplate, Resume and Improve are built at most once per compose-pane provider and then
    // reused; a null build result is not cached, so the next open retries the build. Contour is
    // never cached here, so a pane replaced through SetContourPane shows on the next open.
    var content = pane switch {
      ComposePane.Boilerplate => _cachedBoilerplate ??= _composePanes?.BuildBoilerplate(),
      ComposePane.Resume      => _cachedResume ??= _composePanes?.BuildResume(),
      ComposePane.Improve     => _cachedImprove ??= _composePanes?.BuildImprove(),
      ComposePane.Contour     => _contourPane,
      _ => null,
    };
    _paneHost.Content = content;
    // A pane with no content (no provider set, a null build, or no contour pane) leaves the
    // placeholder visible, so the region never goes blank.
    _paneHost.IsVisible = content is not null;
    _emptyHint.IsVisible = content is null;
    PaneChanged?.Invoke(pane);
  }

  private void ClosePane() {
    // Reset each peer's bool state without leaking the un-toggle into OnPeerToggled —
    // that handler would see the state change as "peer went off" and redundantly re-call ClosePane.
    VM.ActivePane = ComposePane.None;
    for (var i = 0; i < _peerButtons.Length; i++) {
      if (_peerButtons[i].IsChecked == true) {
        _peerButtons[i].SuppressEvents = true;
        _peerButtons[i].IsChecked = false;
        _peerButtons[i].SuppressEvents = false;
      }
    }
    // Pane content stays alive (_cachedBoilerplate / _cachedResume / _cachedImprove live on) so
    // reopening the same pane later restores user state (typed prompt, configured params,
    // visible progress). Only the host's content detaches; placeholder re-shows.
    _paneHost.Content = null;
    _paneHost.IsVisible = false;
    _emptyHint.IsVisible = true;
    PaneChanged?.Invoke(ComposePane.None);
  }
}
