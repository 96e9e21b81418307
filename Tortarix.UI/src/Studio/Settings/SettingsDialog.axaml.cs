/*
 * A modal settings window that builds three tab pages in code: project, instruments and audio. A
 * SettingsDialogViewModel is created from the constructor arguments, and each control is seeded
 * from it. Control values are copied back only when OK runs SyncToViewModel, which then closes
 * with true; Cancel closes with false without copying. Some actions take effect at once instead of
 * waiting for OK: adding or removing VST3 folders writes to the view model, the plugin scan runs
 * immediately, and the theme toggle flips the palette. While the window is open it listens to the
 * palette's theme event and repaints its tabs and body card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Tortarix.Audio.Vst3;
using Tortarix.UI.Studio.Startup;
using Tortarix.Core.Instruments;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using Tortarix.UI.Harmony.Style;

namespace Tortarix.UI.Studio.Settings;

/// <summary>
/// Owns every control of the dialog and exposes the edited values through VM, so the caller reads
/// the results from VM after the dialog closes.
/// </summary>
internal sealed class SettingsDialog : Window
{
    private readonly IInstrumentLibrary _instrumentLibrary;
    private readonly string[] _outputDeviceNames;
    private readonly Vst3InstrumentProvider _vst3Provider;
    /// <summary>
    /// These control fields are assigned by the Build*Tab methods during the constructor, and
    /// SyncToViewModel reads them. Those methods must run before OK can be clicked.
    /// </summary>
    private NumericUpDown _bpmInput = null!;
    private KiwiComboBox _chordComplexitySelector = null!;
    private KiwiComboBox _genreSelector = null!;
    private TextBox _instrumentsPathBox = null!;
    private KeySelector _keySelector = null!;
    private CheckBox _loopToggle = null!;
    private KiwiComboBox _outputDeviceSelector = null!;
    private ListBox _vst3PathsList = null!;
    /// <summary>
    /// Kept as a field so OnThemeChanged can repaint its background, which is the only
    /// theme-dependent brush set outside the tab buttons.
    /// </summary>
    private readonly Border _bodyCard;
    /// <summary>
    /// A single host whose Content is swapped between the prebuilt pages, so each page keeps its
    /// control state across tab switches.
    /// </summary>
    private readonly ContentControl _tabHost = new();
    /// <summary>
    /// _tabButtons, _tabIcons and _tabLabels are parallel lists that BuildTab appends to in call
    /// order. Position i in each list belongs to the same tab.
    /// </summary>
    private readonly List<Button> _tabButtons = [];
    private readonly List<TextBlock> _tabIcons = [];
    private readonly List<TextBlock> _tabLabels = [];
    /// <summary>
    /// Index i must match the index passed to BuildTab for the same tab, because SelectTab uses one
    /// index for both the buttons and the pages.
    /// </summary>
    private Control[] _tabContents = [];
    /// <summary>
    /// Remembered so that a theme change can repaint the current tab highlight without switching
    /// tabs.
    /// </summary>
    private int _selectedTabIndex;

    /// <summary>
    /// If overlayToggles is null, the genre row gets no gear button. If outputDeviceNames is null,
    /// the audio tab shows a disabled placeholder entry.
    /// </summary>
    public SettingsDialog(
        UserSettings settings,
        Vst3InstrumentProvider vst3Provider,
        IInstrumentLibrary instrumentLibrary,
        double currentBpm,
        int selectedKeyIndex,
        bool loopEnabled,
        string[] genreNames,
        int selectedGenreIndex,
        int selectedChordComplexityIndex = 0,
        IEnumerable<(string Label, Func<bool> GetActive, Action<bool> SetActive)>? overlayToggles = null,
        Action? onOverlayChanged = null,
        string[]? outputDeviceNames = null,
        int selectedOutputDeviceIndex = 0)
    {
        _vst3Provider = vst3Provider;
        _instrumentLibrary = instrumentLibrary;
        // A null list becomes an empty array, so BuildAudioTab can loop over it and test its
        // Length without a null check.
        _outputDeviceNames = outputDeviceNames ?? [];
        VM = new SettingsDialogViewModel(
            currentBpm,
            selectedKeyIndex,
            loopEnabled,
            selectedGenreIndex,
            selectedChordComplexityIndex,
            settings.InstrumentsPath,
            settings.Vst3ScanPaths,
            selectedOutputDeviceIndex);
        // Called before the tabs are built, so RefreshVst3List in BuildInstrumentsTab lists the
        // view model's paths as they stand after this call.
        VM.InitDefaultVst3Paths();

        Title = "Settings";
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Tortarix.UI/icon.png")));
        // Only the height follows the content, with the width fixed at 500. The height is measured
        // from whichever tab page is currently hosted.
        SizeToContent = SizeToContent.Height;
        Width = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        // Sky tile backdrop fills the entire window (close button + tabs region included).
        // Tabs' unselected state is Surface tile; the body card uses Base tile so the
        // tile rhythm visibly flips between idle and active content.
        Background = KiwiBackgrounds.SkinTile;

        // Must come after VM is assigned, because every builder reads its initial values from VM.
        var projectTab = BuildProjectTab(genreNames, overlayToggles, onOverlayChanged);
        var instrumentsTab = BuildInstrumentsTab();
        var audioTab = BuildAudioTab();

        var okButton = MakeButton("OK", primary: true);
        // Copies the control values into VM first, then closes with true so the caller sees an
        // accepted result with VM already updated.
        okButton.Click += ((_, _) =>
        {
            SyncToViewModel();
            Close(true);
        });
        var cancelButton = MakeButton("Cancel");
        // Skips SyncToViewModel, so edits to BPM, key, loop, genre, chords, instruments path and
        // output device are dropped. VST3 folder edits and a finished scan are already applied by
        // this point.
        cancelButton.Click += ((_, _) => Close(false));

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 16, 0, 0)
        };
        buttonPanel.Children.Add(okButton);
        buttonPanel.Children.Add(cancelButton);

        // The order must match the indices 0, 1 and 2 passed to BuildTab below.
        _tabContents = [projectTab, instrumentsTab, audioTab];

        // Tab row sits on the outer skin sky (above the body card) with a small
        // gap, so its pill buttons read as "out there" rather than docked into
        // the content surface.
        var tabRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Avalonia.Thickness(12, 12, 12, 0)
        };
        tabRow.Children.Add(BuildTab("♪", "Project", 0));
        tabRow.Children.Add(BuildTab("⌨", "Instruments", 1));
        tabRow.Children.Add(BuildTab("∿", "Audio", 2));

        // The raised panel that holds tab content + body. Sits one tile above
        // the (darker) skin underneath, so the dialog reads as one chunky
        // raised card on top of the skin.
        var contentStack = new StackPanel { Spacing = 4 };
        contentStack.Children.Add(_tabHost);
        contentStack.Children.Add(buttonPanel);
        _bodyCard = new Border
        {
            Background = Brush.Parse(KiwiPalette.Base),
            CornerRadius = new CornerRadius(12),
            Padding = new Avalonia.Thickness(12),
            Margin = new Avalonia.Thickness(12, 4, 12, 12),
            Child = contentStack
        };

        // Root: tabs in the skin's sky (above-left of the card), then the body
        // card directly under them. The window's own skin tile backdrop fills
        // everything around/behind both.
        var dialogStack = new StackPanel { Spacing = 0 };
        dialogStack.Children.Add(tabRow);
        dialogStack.Children.Add(_bodyCard);
        Content = new Border
        {
            BoxShadow = KiwiBackgrounds.SkinTileInsetGlow,
            // Skin fill is already painted by Window.Background; the border wraps
            // content only so the inset glow has a clip/draw target.
            Background = Avalonia.Media.Brushes.Transparent,
            Child = dialogStack
        };

        // Runs only after the tab buttons and _tabContents exist. Earlier, the highlight loop
        // would find no buttons and the host would stay empty.
        SelectTab(0);
        // ThemeChanged is static, so the handler is removed on Closed to stop the palette from
        // keeping a closed dialog alive and repainting it.
        KiwiPalette.ThemeChanged += OnThemeChanged;
        Closed += ((_, _) => KiwiPalette.ThemeChanged -= OnThemeChanged);
    }

    public SettingsDialogViewModel VM { get; }

    private Control BuildAudioTab()
    {
        // The Width of 320 gives room for long device names. The item list is filled from the
        // constructor's names in the order they were given.
        _outputDeviceSelector = new KiwiComboBox { Width = 320 };
        foreach (var name in _outputDeviceNames)
            _outputDeviceSelector.Items.Add(name);

        // With no devices, a single disabled placeholder item is shown instead of an empty box.
        // SyncToViewModel then still reports index 0.
        if (_outputDeviceNames.Length == 0)
        {
            _outputDeviceSelector.Items.Add("(no devices found)");
            _outputDeviceSelector.IsEnabled = false;
        }

        // A negative stored index falls back to the first entry.
        _outputDeviceSelector.SelectedIndex = VM.SelectedOutputDeviceIndex >= 0 ? VM.SelectedOutputDeviceIndex : 0;

        var panel = new StackPanel { Spacing = 16, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        panel.Children.Add(MakeSectionHeader("Output device"));
        panel.Children.Add(_outputDeviceSelector);
        return panel;
    }

    private Control BuildInstrumentsTab()
    {
        // Instruments folder section
        _instrumentsPathBox = new TextBox
        {
            Text = VM.InstrumentsPath,
            PlaceholderText = "Instruments folder…",
            FontSize = 13,
            Background = Brush.Parse(KiwiPalette.Surface),
            Foreground = Brush.Parse(KiwiPalette.Text),
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };

        var browseButton = MakeButton("Browse…");
        // Only fills the text box. VM.InstrumentsPath changes when OK runs SyncToViewModel, so
        // Cancel discards a browsed folder.
        browseButton.Click += (async (_, _) =>
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select instruments folder",
                AllowMultiple = false
            });

            // A dismissed picker returns an empty list, which leaves the current text unchanged.
            if (folders.Count > 0)
                _instrumentsPathBox.Text = folders[0].Path.LocalPath;
        });

        var instrumentsRow = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(browseButton, Dock.Right);
        instrumentsRow.Children.Add(browseButton);
        instrumentsRow.Children.Add(_instrumentsPathBox);

        // VST3 scan paths section
        _vst3PathsList = new ListBox
        {
            MinHeight = 80,
            MaxHeight = 160,
            Background = Brush.Parse(KiwiPalette.Surface),
            Foreground = Brush.Parse(KiwiPalette.Text),
            CornerRadius = new CornerRadius(8)
        };
        RefreshVst3List();

        var addButton = MakeButton("Add folder…");
        // Writes the chosen folder into VM at once and rebuilds the list from VM, so the list
        // always mirrors VM.Vst3ScanPaths.
        addButton.Click += (async (_, _) =>
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select VST3 scan folder",
                AllowMultiple = false
            });

            if (folders.Count > 0)
            {
                VM.AddVst3Path(folders[0].Path.LocalPath);
                RefreshVst3List();
            }
        });

        var removeButton = MakeButton("Remove");
        // SelectedIndex is -1 when no row is selected, and it is passed to RemoveVst3PathAt
        // unchanged.
        removeButton.Click += ((_, _) =>
        {
            var index = _vst3PathsList.SelectedIndex;
            VM.RemoveVst3PathAt(index);
            RefreshVst3List();
        });

        var rescanButton = MakeButton("Scan for plugins");
        // Disabling the button while awaiting stops a second scan from starting over the first
        // one.
        rescanButton.Click += (async (_, _) =>
        {
            rescanButton.IsEnabled = false;
            rescanButton.Content = "Scanning…";

            try
            {
                var paths = VM.Vst3ScanPaths;
                // An empty path list is passed as null rather than as an empty list. A non-empty
                // list is copied with ToList before the scan starts.
                var scanPaths = paths.Count > 0 ? paths.ToList() : null;
                var result = await _vst3Provider.ScanAsync(scanPaths, (current, total, name) =>
                {
                    // Each progress report is posted to the UI dispatcher before it touches the
                    // button. For example, current 3, total 10 and name "Pad" show "Scanning 3/10:
                    // Pad", while a total of 0 shows the plain text.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        rescanButton.Content = total > 0 ? $"Scanning {current}/{total}: {name}" : "Scanning…";
                    });
                });

                // The instrument library rescans only after the VST3 scan has finished.
                _instrumentLibrary.Rescan();
                // The button text holds the outcome until the next scan changes it.
                rescanButton.Content = result.Success ? $"Found {result.PluginCount} plugins" : "Scan failed: " + result.Message;
            }
            finally
            {
                // Re-enables the button whether ScanAsync returns or throws.
                rescanButton.IsEnabled = true;
            }
        });

        var pathButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        pathButtons.Children.Add(addButton);
        pathButtons.Children.Add(removeButton);
        pathButtons.Children.Add(rescanButton);

        var panel = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        panel.Children.Add(MakeSectionHeader("Instruments folder"));
        panel.Children.Add(instrumentsRow);
        panel.Children.Add(MakeSectionHeader("VST3 scan folders"));
        panel.Children.Add(_vst3PathsList);
        panel.Children.Add(pathButtons);
        return panel;
    }

    private Control BuildProjectTab(string[] genreNames, IEnumerable<(string Label, Func<bool> GetActive, Action<bool> SetActive)>? overlayToggles, Action? onOverlayChanged)
    {
        // BPM is limited to the range 20 to 300 in whole steps. The view model's double is
        // converted to decimal for this control and back again in SyncToViewModel.
        _bpmInput = new NumericUpDown
        {
            Value = (decimal)VM.Bpm,
            Minimum = 20,
            Maximum = 300,
            Increment = 1m,
            Width = 90,
            ShowButtonSpinner = false
        };

        var bpmRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        bpmRow.Children.Add(MakeLabel("BPM"));
        bpmRow.Children.Add(_bpmInput);

        _keySelector = new KeySelector();
        // A negative stored key index falls back to the first key. The genre selector below does
        // the same.
        _keySelector.SelectedIndex = VM.SelectedKeyIndex >= 0 ? VM.SelectedKeyIndex : 0;

        var keyRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        keyRow.Children.Add(MakeLabel("Key"));
        keyRow.Children.Add(_keySelector);

        _loopToggle = new CheckBox
        {
            Content = "Loop playback",
            IsChecked = VM.LoopEnabled,
            Foreground = Brush.Parse(KiwiPalette.Text)
        };

        _genreSelector = new KiwiComboBox { Width = 160 };
        foreach (var item in genreNames)
            _genreSelector.Items.Add(item);
        _genreSelector.SelectedIndex = VM.SelectedGenreIndex >= 0 ? VM.SelectedGenreIndex : 0;

        var genreRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        genreRow.Children.Add(MakeLabel("Genre"));
        genreRow.Children.Add(_genreSelector);

        // Genre settings button (opens flyout with overlay toggles)
        if (overlayToggles is not null)
        {
            var settingsBtn = MakeButton("⚙");
            settingsBtn.Width = 32;
            settingsBtn.Click += ((_, _) =>
            {
                GenreSettingsFlyout.Show(settingsBtn, overlayToggles, onOverlayChanged);
            });
            genreRow.Children.Add(settingsBtn);
        }

        _chordComplexitySelector = new KiwiComboBox { Width = 160 };
        _chordComplexitySelector.Items.Add("Triads (C, Am)");
        _chordComplexitySelector.Items.Add("Sevenths (Cmaj7, Am7)");
        _chordComplexitySelector.Items.Add("Ninths (Cmaj9, Am9)");
        // Unlike the key and genre selectors, this index is applied with no fallback for negative
        // values. Its three entries map to indices 0 to 2.
        _chordComplexitySelector.SelectedIndex = VM.SelectedChordComplexityIndex;

        var chordRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        chordRow.Children.Add(MakeLabel("Chords"));
        chordRow.Children.Add(_chordComplexitySelector);

        var themeToggle = new CheckBox
        {
            Content = "Dark theme",
            IsChecked = KiwiPalette.IsDark,
            Foreground = Brush.Parse(KiwiPalette.Text)
        };
        // The theme applies as soon as the box changes, not on OK, and Cancel does not undo it.
        // The check against IsDark calls ToggleTheme only when the box and the palette disagree.
        themeToggle.IsCheckedChanged += ((_, _) =>
        {
            if ((themeToggle.IsChecked ?? false) != KiwiPalette.IsDark)
                KiwiPalette.ToggleTheme();
        });

        // The rows appear top to bottom in the order they are added: BPM, key, chords, loop,
        // genre, then theme.
        var panel = new StackPanel { Spacing = 16, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        panel.Children.Add(bpmRow);
        panel.Children.Add(keyRow);
        panel.Children.Add(chordRow);
        panel.Children.Add(_loopToggle);
        panel.Children.Add(genreRow);
        panel.Children.Add(themeToggle);
        return panel;
    }

    /// <summary>
    /// Colors are read from the palette once, when the button is created, and OnThemeChanged does
    /// not repaint these buttons. A primary button uses the bright accent fill with
    /// background-colored text.
    /// </summary>
    private static Button MakeButton(string text, bool primary = false)
    {
        return new Button
        {
            Content = text,
            Padding = new Avalonia.Thickness(12, 6),
            FontSize = 13,
            Background = primary ? Brush.Parse(KiwiPalette.AccentBright) : Brush.Parse(KiwiPalette.IsDark ? KiwiPalette.Surface : KiwiPalette.Base),
            Foreground = primary ? Brush.Parse(KiwiPalette.Bg) : Brush.Parse(KiwiPalette.Text),
            CornerRadius = new CornerRadius(8),
            Margin = new Avalonia.Thickness(4, 0, 0, 0)
        };
    }

    /// <summary>
    /// Secondary-text color and small bottom margin used for the inline labels before each control
    /// in the project rows.
    /// </summary>
    private static TextBlock MakeLabel(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 13,
            Foreground = Brush.Parse(KiwiPalette.SubText0),
            Margin = new Avalonia.Thickness(0, 0, 0, 2)
        };
    }

    // Section header — delegates to KiwiStyle for consistency across the app
    private static TextBlock MakeSectionHeader(string text) => KiwiStyle.SectionHeader(text);

    /// <summary>
    /// Builds a single tab button with icon + label stacked.
    /// Icon color matches text for visual cohesion on selected tabs.
    /// </summary>
    private Button BuildTab(string icon, string label, int index)
    {
        // Kept in _tabIcons so SelectTab can recolor the icon separately from the label.
        var iconText = new TextBlock
        {
            Text = icon,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center
        };
        var labelText = new TextBlock
        {
            Text = label,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };

        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children = { iconText, labelText }
            },
            Padding = new Avalonia.Thickness(12, 6),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Avalonia.Thickness(0),
            Focusable = false,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        // The lambda captures index, so each button reselects its own tab. List positions match
        // indices only because the constructor calls BuildTab with 0, 1 and 2 in order.
        button.Click += ((_, _) => SelectTab(index));
        _tabButtons.Add(button);
        _tabIcons.Add(iconText);
        _tabLabels.Add(labelText);
        return button;
    }

    /// <summary>Updates tab highlight + content visibility.</summary>
    private void SelectTab(int index)
    {
        // Every button is repainted on each call. The active tab gets the accent fill with
        // background-colored text, and the others get the surface fill with secondary text.
        _selectedTabIndex = index;
        for (var i = 0; i < _tabButtons.Count; i++)
        {
            var active = i == index;
            _tabButtons[i].Background = Brush.Parse(active ? KiwiPalette.Active.Accent : KiwiPalette.Active.Surface);
            var fg = Brush.Parse(active ? KiwiPalette.Active.Bg : KiwiPalette.Active.TextSecondary);
            _tabIcons[i].Foreground = fg;
            _tabLabels[i].Foreground = fg;
        }
        // An out-of-range index still repaints the buttons, with none marked active, but leaves
        // the current page in the host.
        if (index >= 0 && index < _tabContents.Length)
            _tabHost.Content = _tabContents[index];
    }

    private void OnThemeChanged()
    {
        // Reads the palette again because Brush.Parse captured the old theme's color when the card
        // was created.
        _bodyCard.Background = Brush.Parse(KiwiPalette.Base);
        // Reapplies the current selection so the tab colors are taken from the new palette,
        // without changing the page.
        SelectTab(_selectedTabIndex);
        InvalidateVisual();
    }

    /// <summary>
    /// Rebuilds the list from VM instead of editing it in place. This clears the selection, so
    /// Remove needs a new selection afterwards.
    /// </summary>
    private void RefreshVst3List()
    {
        _vst3PathsList.Items.Clear();
        foreach (var path in VM.Vst3ScanPaths)
            _vst3PathsList.Items.Add(path);
    }

    private void SyncToViewModel()
    {
        // A cleared BPM field has a null Value and falls back to 120.
        VM.Bpm = (double)(_bpmInput.Value ?? 120m);
        VM.SelectedKeyIndex = _keySelector.SelectedIndex;
        // An unchecked or indeterminate (null) box both count as false.
        VM.LoopEnabled = _loopToggle.IsChecked == true;
        VM.SelectedGenreIndex = _genreSelector.SelectedIndex;
        VM.SelectedChordComplexityIndex = _chordComplexitySelector.SelectedIndex;
        // A null Text is stored as an empty string.
        VM.InstrumentsPath = _instrumentsPathBox.Text ?? "";
        VM.SelectedOutputDeviceIndex = _outputDeviceSelector.SelectedIndex;
    }
}
