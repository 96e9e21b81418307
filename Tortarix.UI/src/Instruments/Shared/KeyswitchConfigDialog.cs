/*
 * Presents a window for editing which MIDI key triggers each articulation on a track's instrument.
 * It works on a copied map that is pushed to the instrument capabilities on every assignment and
 * saved through them on Save. Choosing a family from the dropdown writes it to the track and
 * rebuilds the clickable articulation rows. Clicking a row selects an articulation, and that
 * selection drives the row colours, the hint text and the lit key on the mapping strip. Clicking a
 * mapping key binds the selection to that key, frees the key from any other articulation, and
 * plays the root note through the optional MIDI output; the audition strip plays any of its keys
 * with the selection. The strips, octave buttons and selection hint are shown only when the
 * capabilities report configurable keyswitches for the track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Tortarix.Theory.Core;
using Tortarix.Sequencer.Articulation;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Dialog for managing keyswitch mappings. User picks an articulation from a
/// labelled list, clicks a key in the mapping piano strip, and the plugin plays
/// C4 with that articulation so the user hears the change immediately.
///
/// <para>The family dropdown lets the user change which <see cref="ArticulationFamily"/> is
/// displayed. Changing family stores it on the track and re-populates the articulation
/// rows and strip highlights for the new family.</para>
/// </summary>
internal sealed class KeyswitchConfigDialog : Window
{
    /// <summary>Mapping strip initially spans C1–G2.</summary>
    private const int MappingLow = 24;
    /// <summary>
    /// With MappingLow this is only the starting window; ShiftMappingOctave moves both ends by the
    /// same step, so the window always keeps its 20 keys (24 to 43 inclusive).
    /// </summary>
    private const int MappingHigh = 43;
    /// <summary>Audition strip spans C4–G4.</summary>
    private const int AuditionLow = 60;
    /// <summary>
    /// 60 to 67 inclusive gives the audition strip 8 keys, the count its fixed width below is sized
    /// for.
    /// </summary>
    private const int AuditionHigh = 67;
    /// <summary>
    /// Played after every successful mapping click, whatever key was clicked.
    /// </summary>
    private const int AuditionRootNote = 60; // C4
    /// <summary>
    /// Passed unchanged as the length argument of every audition NoteOn.
    /// </summary>
    private const long AuditionDurationTicks = 480;

    /// <summary>
    /// When null, PlayAudition returns at once, so every click edits the map without any sound.
    /// </summary>
    private readonly IMidiOutput? _audition;
    private readonly IInstrumentCapabilities _capabilities;
    /// <summary>
    /// Empty when the track has no instrument id, which also silences auditions.
    /// </summary>
    private readonly string _instrumentId;
    private readonly StackPanel _rowsPanel;
    private readonly List<ArticulationRow> _rows = new();
    private readonly Track _track;
    /// <summary>
    /// Assigned only when configurable keyswitches are shown; otherwise it stays null, which
    /// ShiftMappingOctave checks for.
    /// </summary>
    private readonly TextBlock? _mappingRangeLabel;
    /// <summary>
    /// Articulation-to-MIDI-note pairs being edited; OnMappingNoteClicked keeps at most one
    /// articulation per key and one key per articulation.
    /// </summary>
    private readonly Dictionary<Articulation, int> _workingMap;
    private readonly KeyswitchPianoStrip _mappingStrip;
    private readonly KeyswitchPianoStrip _auditionStrip;
    /// <summary>
    /// Typed nullable, so UpdateSelectionHint returns early if it runs before this is assigned.
    /// </summary>
    private readonly TextBlock? _selectionHint;
    private ArticulationFamily _currentFamily;
    /// <summary>
    /// Null until a row is clicked; neither a family change nor Clear All resets it.
    /// </summary>
    private Articulation? _selectedArticulation;

    public KeyswitchConfigDialog(Track track, IInstrumentCapabilities capabilities, IMidiOutput? audition = null)
    {
        _track = track;
        // A null instrument id becomes empty so PlayAudition can test it with a single
        // IsNullOrEmpty.
        _instrumentId = track.InstrumentId ?? string.Empty;
        _capabilities = capabilities;
        _audition = audition;

        var displayName = capabilities.GetInstrumentDisplayName(_track);
        Title = string.IsNullOrEmpty(displayName)
            ? "Keyswitch Mappings"
            : $"Keyswitch Mappings — {displayName}";
        SizeToContent = SizeToContent.Height;
        Width = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = KiwiBackgrounds.SkinTile;

        // The family is resolved from the track, so the dropdown opens on whatever family the
        // track already uses.
        _currentFamily = ArticulationVocabulary.ResolveFamily(track);
        // Copied into a new dictionary, so edits touch only this copy until PushWorkingMap hands
        // it to the capabilities.
        _workingMap = new Dictionary<Articulation, int>(
            capabilities.GetKeyswitchMap(_track));

        // --- Family dropdown --------------------------------------------------
        var families = Enum.GetValues<ArticulationFamily>()
            .Select(f => new FamilyItem(f, FormatFamilyName(f)))
            .ToList();

        // FindIndex yields -1 if the resolved family is not among the enum values, which leaves
        // the combo with no selection.
        var familyCombo = new KiwiComboBox
        {
            ItemsSource = families,
            DisplayMemberBinding = new Binding("Label"),
            SelectedIndex = families.FindIndex(fi => fi.Family == _currentFamily),
        };
        familyCombo.SelectionChanged += (_, _) =>
        {
            // Reselecting the current family, or a null selection, is ignored, so rows are rebuilt
            // only on a real change.
            if (familyCombo.SelectedItem is FamilyItem item && item.Family != _currentFamily)
            {
                _currentFamily = item.Family;
                // The family is written to the track at once, before and regardless of Save or
                // Cancel.
                _track.Properties.Set(TrackProperties.ArticulationFamily, item.Family);
                RebuildRows();
            }
        };

        var familyLabel = new TextBlock
        {
            Text = "Articulation family",
            FontSize = 13,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var familyRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 16),
        };
        familyRow.Children.Add(familyLabel);
        familyRow.Children.Add(familyCombo);

        // --- Articulation rows -------------------------------------------------
        _rowsPanel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 16) };

        // The mapping strip starts at C1–G2; the audition strip covers C4–G4.
        _mappingStrip = new KeyswitchPianoStrip { LowNote = MappingLow, HighNote = MappingHigh };
        // Both strips are created before RebuildRows runs, because RebuildRows ends in
        // UpdateStripHighlights, which writes to the mapping strip.
        _mappingStrip.NoteClicked += OnMappingNoteClicked;

        _auditionStrip = new KeyswitchPianoStrip { LowNote = AuditionLow, HighNote = AuditionHigh };
        _auditionStrip.NoteClicked += OnAuditionNoteClicked;

        // Fills the rows for the starting family and sets the strip highlight before the layout is
        // assembled.
        RebuildRows();

        // --- Selection hint ---------------------------------------------------
        _selectionHint = new TextBlock
        {
            FontSize = 11,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
        };
        // Sets the initial text; with nothing selected this is the generic instruction.
        UpdateSelectionHint();

        // --- Buttons ----------------------------------------------------------
        var saveBtn = MakeButton("Save");
        saveBtn.Click += (_, _) =>
        {
            // Pushes the working map once more and then asks the capabilities to save; Close(true)
            // reports the dialog as accepted.
            PersistMap();
            Close(true);
        };

        var cancelBtn = MakeButton("Cancel");
        // Closes with false and never calls SaveKeyswitchMap.
        cancelBtn.Click += (_, _) => Close(false);

        var clearBtn = MakeButton("Clear All");
        clearBtn.Click += (_, _) =>
        {
            // Only the working copy is emptied here; the capabilities receive the empty map on the
            // next push, from Save or a mapping click.
            _workingMap.Clear();
            UpdateStripHighlights();
            RebuildRows();
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        buttonRow.Children.Add(clearBtn);
        buttonRow.Children.Add(saveBtn);
        buttonRow.Children.Add(cancelBtn);

        // --- Assemble ---------------------------------------------------------
        var mainPanel = new StackPanel { Spacing = 4 };
        mainPanel.Children.Add(KiwiStyle.SectionHeader("Keyswitch Mapping"));
        mainPanel.Children.Add(new TextBlock
        {
            Text = "Select an articulation from the list, then click a key in the mapping strip (C1–G2) to assign it. The plugin will play C4 so you can hear the result. Map \"Normal\" to the key that resets the plugin to its default sound.",
            FontSize = 11,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16),
        });
        // Returns null when the plugin advertises nothing, and then no block is added.
        var pluginReportedHint = MakePluginReportedKeyswitchesHint();
        if (pluginReportedHint is not null)
            mainPanel.Children.Add(pluginReportedHint);
        mainPanel.Children.Add(familyRow);
        mainPanel.Children.Add(_rowsPanel);
        // Without configurable keyswitches the dialog offers only the family selector, rows,
        // optional plugin list and buttons; the strips exist but are never placed in the layout.
        if (capabilities.HasConfigurableKeyswitches(_track))
        {
            mainPanel.Children.Add(_selectionHint);
            // Remappable backends only: these strips are where articulations get bound
            // (and played back to audition).
            _mappingRangeLabel = MakeStripLabel(MappingRangeText());
            // With LastChildFill the range label, added last, fills the space between the buttons
            // docked left and right, so the child order here matters.
            var octaveNav = new DockPanel { LastChildFill = true };
            var octDownBtn = MakeSmallButton("◀ Oct");
            var octUpBtn = MakeSmallButton("Oct ▶");
            // Each click moves the mapping window by one octave in either direction.
            octDownBtn.Click += (_, _) => ShiftMappingOctave(-12);
            octUpBtn.Click += (_, _) => ShiftMappingOctave(12);
            DockPanel.SetDock(octDownBtn, Dock.Left);
            DockPanel.SetDock(octUpBtn, Dock.Right);
            octaveNav.Children.Add(octDownBtn);
            octaveNav.Children.Add(octUpBtn);
            octaveNav.Children.Add(_mappingRangeLabel);
            mainPanel.Children.Add(octaveNav);
            mainPanel.Children.Add(_mappingStrip);
            mainPanel.Children.Add(MakeStripLabel("Audition (C4–G4)"));
            // The strip measures no width of its own, so it gets one: its 8 keys are neither
            // collapsed to nothing at the left nor stretched across the full dialog width.
            _auditionStrip.Width = 240;
            _auditionStrip.HorizontalAlignment = HorizontalAlignment.Left;
            mainPanel.Children.Add(_auditionStrip);
            mainPanel.Children.Add(MakeJsonHint());
        }
        mainPanel.Children.Add(buttonRow);

        Content = KiwiBackgrounds.StudioDialogChrome(mainPanel);
    }

    /// <summary>
    /// Shift the mapping strip's note window by <paramref name="delta"/> semitones (±12
    /// = one octave), keeping within 0–127. Lets the player map keyswitches well above
    /// the initial range without moving the whole keyboard.
    /// Articulation→note bindings are stored, so they render at their own positions for
    /// whatever octave the strip is showing.
    /// </summary>
    private void ShiftMappingOctave(int delta)
    {
        // For example, from the starting 24 to 43, one step down gives 12 to 31 and a second gives
        // 0 to 19; a third would give -12 and is refused.
        var newLow = _mappingStrip.LowNote + delta;
        var newHigh = _mappingStrip.HighNote + delta;
        // An out-of-range shift is dropped whole rather than clamped, so the window never changes
        // width.
        if (newLow < 0 || newHigh > 127) return;
        _mappingStrip.LowNote = newLow;
        _mappingStrip.HighNote = newHigh;
        if (_mappingRangeLabel is not null)
            _mappingRangeLabel.Text = MappingRangeText();
        // Redraws the strip over its new range; bound notes outside the range simply are not
        // visible.
        _mappingStrip.InvalidateVisual();
    }

    /// <summary>
    /// The mapping strip's note range ("Map keyswitch (C1–G2)") as a display string —
    /// the single source for both the initial label and the refresh after a shift.
    /// </summary>
    private string MappingRangeText() => $"Map keyswitch ({Note.NameFromMidi(_mappingStrip.LowNote)}–{Note.NameFromMidi(_mappingStrip.HighNote)})";

    // --- Helpers ---------------------------------------------------------------

    private static Button MakeSmallButton(string text) => new()
    {
        Content = text,
        FontSize = 11,
        Padding = new Thickness(6, 2),
        Background = Brush.Parse(KiwiPalette.Active.SurfaceRaised),
        Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
        CornerRadius = new CornerRadius(8),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0),
        Focusable = false,
    };

    private static TextBlock MakeStripLabel(string text) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeight.Bold,
        Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
        Margin = new Thickness(0, 8, 0, 2),
    };

    /// <summary>
    /// A read-only list of keyswitches the plugin itself advertises
    /// (<see cref="IInstrumentCapabilities.GetPluginReportedKeyswitches"/>) — their
    /// names and the notes they trigger — shown above the user's own mapping so the
    /// user doesn't collide with them. Returns <c>null</c> when there is nothing to
    /// show, so the caller can simply skip adding it to the layout.
    /// </summary>
    private Control? MakePluginReportedKeyswitchesHint()
    {
        // This query is keyed by the track's native id, while the other capability calls take the
        // Track itself.
        var advertised = _capabilities.GetPluginReportedKeyswitches(_track.NativeTrackId);
        // An empty list means no block at all, not an empty header.
        if (advertised.Count == 0) return null;

        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 16) };
        panel.Children.Add(new TextBlock
        {
            Text = $"Plugin-reported keyswitches ({advertised.Count})",
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
        });
        foreach (var ks in advertised)
        {
            // Each line shows the note name, the raw MIDI number in parentheses, and the plugin's
            // title for it.
            panel.Children.Add(new TextBlock
            {
                Text = $"{Note.NameFromMidi(ks.Note)} ({ks.Note}) — {ks.Title}",
                FontSize = 11,
                Foreground = Brush.Parse(KiwiPalette.Active.TextPrimary),
            });
        }
        return panel;
    }

    // --- Build rows ------------------------------------------------------------

    private void RebuildRows()
    {
        // Both collections are cleared together so _rows always mirrors the borders in the panel.
        _rowsPanel.Children.Clear();
        _rows.Clear();

        foreach (var art in ArticulationVocabulary.ForFamily(_currentFamily))
        {
            var row = new ArticulationRow(art, MakeRowBorder(art));
            // The foreach variable is fresh on each pass, so every row's handler selects its own
            // articulation.
            row.Border.PointerPressed += (_, _) => SelectArticulation(art);

            _rows.Add(row);
            _rowsPanel.Children.Add(row.Border);
        }

        // New rows start with default colours and no note text until these refreshes apply
        // selection and bindings.
        UpdateRowVisuals();
        UpdateStripHighlights();
    }

    private Border MakeRowBorder(Articulation articulation)
    {
        var nameText = new TextBlock
        {
            Text = FormatArticulationName(articulation),
            FontSize = 13,
            Foreground = Brush.Parse(KiwiPalette.Active.TextPrimary),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var noteText = new TextBlock
        {
            FontSize = 11,
            Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(8, 4),
        };
        Grid.SetColumn(nameText, 0);
        Grid.SetColumn(noteText, 1);
        grid.Children.Add(nameText);
        grid.Children.Add(noteText);

        // Tag carries the note TextBlock, so UpdateRowVisuals can rewrite the bound note without
        // walking the grid.
        var border = new Border
        {
            Background = Brush.Parse(KiwiPalette.Active.SurfaceRaised),
            BorderBrush = Brush.Parse(KiwiPalette.Active.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = grid,
            Tag = noteText,
        };
        return border;
    }

    /// <summary>
    /// One selection change refreshes all three views that depend on it: hint, row colours and
    /// strip highlight.
    /// </summary>
    private void SelectArticulation(Articulation articulation)
    {
        _selectedArticulation = articulation;
        UpdateSelectionHint();
        UpdateRowVisuals();
        UpdateStripHighlights();
    }

    private void UpdateSelectionHint()
    {
        // Also returns when the hint was never assigned.
        if (_selectionHint is null) return;
        if (_selectedArticulation is not { } selected)
        {
            _selectionHint.Text = "Select an articulation, then click a key in the mapping strip to assign it.";
            return;
        }
        // A bound selection shows its key and offers both strips; an unbound one asks for a
        // mapping click.
        var boundText = _workingMap.TryGetValue(selected, out var note)
            ? FormatArticulationName(selected) + " → " + Note.NameFromMidi(note) + ". Click a mapping key to change, or an audition key to preview."
            : FormatArticulationName(selected) + " — click a key in the mapping strip below to assign it.";
        _selectionHint.Text = boundText;
    }

    private void UpdateRowVisuals()
    {
        foreach (var row in _rows)
        {
            // A null selection never equals a row's articulation, so with nothing selected every
            // row is drawn unselected.
            var isSelected = _selectedArticulation == row.Articulation;

            row.Border.Background = Brush.Parse(isSelected
                ? KiwiPalette.Active.Accent
                : KiwiPalette.Active.SurfaceRaised);
            row.Border.BorderBrush = Brush.Parse(isSelected
                ? KiwiPalette.Active.Accent
                : KiwiPalette.Active.Border);

            // Every row, selected or not, shows its bound key as name plus number, or nothing if
            // unbound.
            if (row.Border.Tag is TextBlock noteText)
            {
                noteText.Text = _workingMap.TryGetValue(row.Articulation, out var mappedNote)
                    ? Note.NameFromMidi(mappedNote) + " (" + mappedNote + ")"
                    : "";
            }
        }
    }

    // --- Mapping strip highlights ----------------------------------------------

    private void UpdateStripHighlights()
    {
        // BoundNote -1 is the value meaning no lit key.
        _mappingStrip.BoundNote = _selectedArticulation is { } a
            && _workingMap.TryGetValue(a, out var note)
            ? note
            : -1;   // nothing selected or unbound → nothing lit on the mapping strip
        _mappingStrip.InvalidateVisual();
    }

    // --- Strip click interactions ----------------------------------------------

    private void OnMappingNoteClicked(int midi)
    {
        // A mapping click with nothing selected binds nothing and only refreshes the hint.
        if (_selectedArticulation is not { } articulation)
        {
            UpdateSelectionHint();
            return;
        }

        // Unbind any other articulation from this key; assigning below rebinds this articulation.
        foreach (var existing in _workingMap.Where(kv => kv.Value == midi && kv.Key != articulation).Select(kv => kv.Key).ToList())
            _workingMap.Remove(existing);
        // For example, with Mute on 30, selecting Legato and clicking 30 removes Mute, then binds
        // Legato to 30, replacing any key Legato had before.
        _workingMap[articulation] = midi;

        // The map is pushed before the audition plays, so the new key is already in effect when
        // the note is sent.
        PushWorkingMap();
        UpdateRowVisuals();
        UpdateStripHighlights();
        UpdateSelectionHint();

        // Hear it: play middle C with the newly assigned keyswitch applied.
        PlayAudition(AuditionRootNote, articulation);
    }

    private void OnAuditionNoteClicked(int midi)
    {
        // Play the selected articulation on the clicked note so the user can compare.
        var articulation = _selectedArticulation ?? Articulation.Sustain;
        // With no selection the audition uses Sustain, so the strip always plays something.
        PlayAudition(midi, articulation);
    }

    private void PlayAudition(int midi, Articulation articulation)
    {
        // Without an output or an instrument id the audition is skipped silently.
        if (_audition is null || string.IsNullOrEmpty(_instrumentId)) return;
        // Velocity 1.0f is full scale on the float velocity this call takes.
        _audition.NoteOn(_track.NativeTrackId, _instrumentId, midi, 1.0f, articulation, AuditionDurationTicks);
    }

    private void PushWorkingMap()
    {
        // Sustain's key is also passed separately as the normal note, or -1 when Sustain is
        // unbound.
        var normalNote = _workingMap.TryGetValue(Articulation.Sustain, out var n) ? n : -1;
        _capabilities.SetKeyswitchMap(_track, _workingMap, normalNote);
    }

    private void PersistMap()
    {
        // Save pushes before saving, so edits made since the last mapping click, such as Clear
        // All, are included.
        PushWorkingMap();
        _capabilities.SaveKeyswitchMap(_track);
    }

    private static TextBlock MakeJsonHint() => new()
    {
        Text = "For plugins that switch articulations via CC or program change, drop a JSON file into %LocalAppData%/Tortarix/articulation-maps/ (see docs/catalog/articulation-maps.md).",
        FontSize = 11,
        Foreground = Brush.Parse(KiwiPalette.Active.TextSecondary),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 16, 0, 0),
    };

    /// <summary>
    /// Families without a listed label fall back to their enum name.
    /// </summary>
    private static string FormatFamilyName(ArticulationFamily family) => family switch
    {
        ArticulationFamily.GuitarBass => "Guitar / Bass",
        ArticulationFamily.Strings => "Strings",
        ArticulationFamily.Wind => "Wind",
        ArticulationFamily.Keys => "Keys (piano, organ, mallets)",
        _ => family.ToString(),
    };

    /// <summary>
    /// Articulations without a listed label fall back to their enum name.
    /// </summary>
    internal static string FormatArticulationName(Articulation art) => art switch
    {
        Articulation.Sustain => "Normal (Sustain)",
        Articulation.Mute => "Mute",
        Articulation.SlideUp => "Slide Up",
        Articulation.SlideDown => "Slide Down",
        Articulation.Bend => "Bend",
        Articulation.Legato => "Legato",
        Articulation.Harmonic => "Harmonic",
        Articulation.Subtone => "Subtone",
        Articulation.Flutter => "Flutter",
        Articulation.Pizzicato => "Pizzicato",
        Articulation.ColLegno => "Col Legno",
        Articulation.FretNoise => "Fret Noise",
        Articulation.Tremolo => "Tremolo",
        Articulation.SulTasto => "Sul Tasto",
        Articulation.SulPonticello => "Sul Ponticello",
        _ => art.ToString(),
    };

    private static Button MakeButton(string text) => new()
    {
        Content = text,
        Padding = new Thickness(12, 6),
        FontSize = 13,
        Background = Brush.Parse(KiwiPalette.Active.Surface),
        Foreground = Brush.Parse(KiwiPalette.Active.TextPrimary),
        CornerRadius = new CornerRadius(8),
        Margin = new Thickness(4, 0, 0, 0),
    };

    /// <summary>
    /// Pairs each articulation with its row border, so UpdateRowVisuals can restyle rows and
    /// RebuildRows can reset them.
    /// </summary>
    private sealed record ArticulationRow(Articulation Articulation, Border Border);
    /// <summary>
    /// Label is what the combo displays through its "Label" binding; Family is what the selection
    /// handler compares.
    /// </summary>
    private sealed record FamilyItem(ArticulationFamily Family, string Label);
}
