/*
 * Shows a dialog window for editing a track's drum voices, with one row per voice in
 * DrumKitConfigViewModel and a mode switch between a list of named drum sounds and a raw MIDI note
 * picker. Row controls hold the user's edits until SyncToViewModel copies them into the voice
 * entries. That sync runs before a mode switch rebuilds the rows and before OK closes the window
 * with VM.BuildResult(). Cancel closes with null. Rows, panel children and VM.Voices are kept in
 * the same order, so a row's position doubles as its voice index, and audition buttons send a
 * NoteOn for the track's instrument through IMidiOutput.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace Tortarix.UI.Instruments.Drums;

using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Core.Theme;
using System;
using System.Collections.Generic;
using System.Linq;
using Track = Tortarix.Sequencer.Model.Track;

internal sealed class DrumKitConfigDialog : Window
{
    /// <summary>
    /// Drum mapping for the track's instrument. It is empty when the track has no InstrumentId, and
    /// that emptiness decides both the starting mode and whether the GM option is offered at all.
    /// </summary>
    private readonly IReadOnlyList<DrumSound> _availableSounds;
    private readonly IMidiOutput _midiOutput;
    /// <summary>
    /// Kept in the same order as _voiceList.Children and VM.Voices; OnRemoveRow relies on this to
    /// turn a row into a voice index.
    /// </summary>
    private readonly List<VoiceRow> _rows = [];
    private readonly Track _track;
    private readonly StackPanel _voiceList;
    /// <summary>
    /// The mode the current rows were built in; the selection handler compares against it so that
    /// picking the same mode again does not rebuild anything.
    /// </summary>
    private SoundPickerMode _currentMode;

    public DrumKitConfigDialog(
        DrumVoice[] currentVoices,
        IMidiOutput midiOutput,
        Track track,
        IInstrumentCapabilities capabilities)
    {
        _midiOutput = midiOutput;
        _track = track;
        // Capabilities are only queried when the track has an instrument id; otherwise no named
        // sounds exist.
        _availableSounds = track.InstrumentId != null
            ? capabilities.GetDrumMapping(track.InstrumentId)
            : Array.Empty<DrumSound>();
        // Starts in the named-sound picker when the mapping has entries, otherwise falls back to
        // plain note numbers.
        _currentMode = _availableSounds.Count > 0
            ? SoundPickerMode.GmSounds
            : SoundPickerMode.Note;

        // --- ViewModel ---
        this.VM = new DrumKitConfigViewModel(currentVoices);

        Title = "Drum Kit Configuration";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Tortarix.UI/icon.png")));
        Width = 480;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = KiwiBackgrounds.SkinTile;

        // Voice rows
        _voiceList = new StackPanel { Spacing = 4 };
        // Rows are created here with the initial _currentMode, before the mode combo exists.
        foreach (var entry in VM.Voices)
            AddVoiceRow(entry);

        var scrollViewer = new ScrollViewer { MaxHeight = 500, Content = _voiceList, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };

        // Mode toggle (if no drum mapping available the picker falls to Note)
        var modeCombo = new KiwiComboBox {
            Width = 140, FontSize = 13,
            Background = Avalonia.Media.Brush.Parse(KiwiPalette.Surface),
            Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.Text),
        };
        // The GM item is only added when sounds exist, so index 0 is "GM Sounds" when there is a
        // mapping and "Note" otherwise, matching _currentMode either way. SelectedIndex is set
        // before the handler is attached, so this initial selection triggers no rebuild.
        if (_availableSounds.Count > 0)
            modeCombo.Items.Add(new ComboBoxItem { Content = "GM Sounds", Tag = SoundPickerMode.GmSounds });
        modeCombo.Items.Add(new ComboBoxItem { Content = "Note", Tag = SoundPickerMode.Note });
        modeCombo.SelectedIndex = 0;
        modeCombo.SelectionChanged += (_, _) =>
        {
            if (modeCombo.SelectedItem is ComboBoxItem item
                && item.Tag is SoundPickerMode newMode
                && newMode != _currentMode)
            {
                // Pending edits must reach the entries first, because RebuildRows builds fresh
                // rows from the entries and the old controls are discarded.
                SyncToViewModel();
                _currentMode = newMode;
                RebuildRows();
            }
        };

        var modePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Avalonia.Thickness(0, 0, 0, 4),
        };
        modePanel.Children.Add(new TextBlock
        {
            Text = "Sound picker:", FontSize = 13,
            Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.SubText0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        modePanel.Children.Add(modeCombo);

        // Bottom buttons: Add Voice on left, Reset on right
        var addBtn = MakeButton("+ Add Voice", onClick: _ =>
        {
            // Picks the first mapped sound whose note no voice uses yet. For example, with mapped
            // notes 35, 36, 38 and voices on 35 and 36, the new voice gets 38. With no free or no
            // mapped sound it defaults to 60.
            var usedNotes = new HashSet<int>(VM.Voices.Select(v => v.MidiNote));
            int defaultNote = _availableSounds.FirstOrDefault(s => !usedNotes.Contains(s.MidiNote))?.MidiNote ?? 60;
            VM.AddVoice(DrumVoiceRole.Percussion, defaultNote);
            // The row is built from the last entry of VM.Voices, which keeps rows in voice order.
            var last = VM.Voices[^1];
            AddVoiceRow(last);
        });

        // Reset does not sync rows first, so unsaved edits in the current rows are dropped along
        // with them.
        var resetBtn = MakeButton("Reset to GM", onClick: _ => ResetUi());

        var okBtn = MakeButton("OK", isAccent: true, onClick: _ =>
        {
            // Copies control values into the entries so BuildResult sees the latest edits.
            SyncToViewModel();
            Close(VM.BuildResult());
        });

        var cancelBtn = MakeButton("Cancel", onClick: _ => Close(null));

        // Global buttons (OK / Cancel) stay docked at the bottom regardless of mode.
        var bottomDock = new DockPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        var leftButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        leftButtons.Children.Add(addBtn);
        leftButtons.Children.Add(resetBtn);
        var rightButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        rightButtons.Children.Add(cancelBtn);
        rightButtons.Children.Add(okBtn);
        // Only the left group is docked; the right group, added last, fills the remaining space
        // and aligns itself right.
        DockPanel.SetDock(leftButtons, Dock.Left);
        bottomDock.Children.Add(leftButtons);
        bottomDock.Children.Add(rightButtons);

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(modePanel);
        content.Children.Add(MakeHeader());
        content.Children.Add(scrollViewer);
        content.Children.Add(bottomDock);

        Content = KiwiBackgrounds.StudioDialogChrome(content);
    }

    public DrumKitConfigViewModel VM { get; }

    /// <summary>
    /// Each row is built in the current mode and appended to both _rows and the visual list,
    /// keeping them in step.
    /// </summary>
    private void AddVoiceRow(DrumVoiceEntry entry)
    {
        var row = new VoiceRow(entry, _availableSounds, _currentMode, OnAudition, OnRemoveRow);
        _rows.Add(row);
        _voiceList.Children.Add(row.Panel);
    }

    /// <summary>
    /// The click callback receives the button itself. The accent flag swaps in the primary and
    /// crust palette colours.
    /// </summary>
    private static Button MakeButton(string text, bool isAccent = false, Action<Button>? onClick = null)
    {
        var btn = new Button
        {
            Content = text,
            Padding = new Avalonia.Thickness(12, 6),
            FontSize = 13,
            Background = Avalonia.Media.Brush.Parse(isAccent ? KiwiPalette.Primary : KiwiPalette.Surface),
            Foreground = Avalonia.Media.Brush.Parse(isAccent ? KiwiPalette.Crust : KiwiPalette.Text),
            CornerRadius = new Avalonia.CornerRadius(8),
        };
        if (onClick != null)
            btn.Click += (_, _) => onClick(btn);
        return btn;
    }

    /// <summary>
    /// The 130 and 180 widths match the role combo and picker widths in VoiceRow, so the headers
    /// line up over the columns.
    /// </summary>
    private static StackPanel MakeHeader()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.Add(WithWidth(KiwiStyle.SectionHeader("Role"), 130));
        panel.Children.Add(WithWidth(KiwiStyle.SectionHeader("Sound"), 180));
        panel.Children.Add(KiwiStyle.SectionHeader("Custom Name"));
        return panel;
    }

    /// <summary>
    /// Does nothing when the track has no instrument id. Otherwise it plays the note at velocity
    /// 0.75, sustained, for 480 ticks.
    /// </summary>
    private void OnAudition(int midiNote)
    {
        var presetId = _track.InstrumentId;
        if (string.IsNullOrEmpty(presetId))
            return;
        _midiOutput.NoteOn(
            trackId: _track.NativeTrackId,
            instrumentId: presetId,
            midiNote: midiNote,
            velocity: 0.75f,
            articulation: Articulation.Sustain,
            durationTicks: 480);
    }

    /// <summary>
    /// Removes by position in _rows and passes the same index to the view model. A row that is not
    /// found changes nothing.
    /// </summary>
    private void OnRemoveRow(VoiceRow row)
    {
        int idx = _rows.IndexOf(row);
        if (idx >= 0)
        {
            _rows.RemoveAt(idx);
            _voiceList.Children.Remove(row.Panel);
            VM.RemoveVoiceAt(idx);
        }
    }

    /// <summary>Rebuilds all voice rows based on current _currentMode.</summary>
    private void RebuildRows()
    {
        _rows.Clear();
        _voiceList.Children.Clear();
        foreach (var entry in VM.Voices)
            AddVoiceRow(entry);
    }

    /// <summary>
    /// Same rebuild as RebuildRows, but run after the view model restores its GM voices.
    /// </summary>
    private void ResetUi()
    {
        VM.ResetToGm();
        _rows.Clear();
        _voiceList.Children.Clear();
        foreach (var entry in VM.Voices)
            AddVoiceRow(entry);
    }

    private void SyncToViewModel()
    {
        foreach (var row in _rows)
            row.SyncToEntry();
    }

    /// <summary>
    /// Mutates and returns the same TextBlock, clearing its margin so fixed widths line up.
    /// </summary>
    private static TextBlock WithWidth(TextBlock tb, double width)
    {
        tb.Width = width;
        tb.Margin = new Avalonia.Thickness(0);
        return tb;
    }

    // ─────────────────────────────────────────────────────────────

    /// <summary>Single row for one drum voice: role combo + note picker + custom name.</summary>
    private sealed class VoiceRow
    {
        /// <summary>
        /// The enum's value order is the role combo's item order, which lets Array.IndexOf map a
        /// role to its combo index.
        /// </summary>
        private static readonly DrumVoiceRole[] AllRoles = Enum.GetValues<DrumVoiceRole>();
        /// <summary>
        /// Indexed by note % 12 when labelling the 128 note items.
        /// </summary>
        private static readonly string[] NoteNames =
            ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"];
        private readonly DrumVoiceEntry _entry;
        private readonly TextBox _nameBox;
        /// <summary>
        /// Each row creates exactly one of _noteCombo and _soundCombo, depending on the mode it was
        /// built in.
        /// </summary>
        private readonly KiwiComboBox? _noteCombo;
        private readonly KiwiComboBox _roleCombo;
        private readonly KiwiComboBox? _soundCombo;   // GM sound picker (null in note mode)

        public VoiceRow(
            DrumVoiceEntry entry,
            IReadOnlyList<DrumSound> availableSounds,
            SoundPickerMode mode,
            Action<int> audition,
            Action<VoiceRow> remove)
        {
            _entry = entry;

            // Role combo
            _roleCombo = new KiwiComboBox
            {
                Width = 130,
                FontSize = 13,
                Background = Avalonia.Media.Brush.Parse(KiwiPalette.Surface),
                Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.Text),
            };
            foreach (var role in AllRoles)
                _roleCombo.Items.Add(new ComboBoxItem { Content = RoleLabel(role), Tag = role });
            // A role not found in AllRoles gives index -1, leaving the combo unselected;
            // SyncToEntry then writes Percussion.
            _roleCombo.SelectedIndex = Array.IndexOf(AllRoles, entry.Role);

            // Sound picker: GM-sound combo in GmSounds mode, note combo in Note mode
            Control pickerControl;
            // The GM picker needs both the mode and a non-empty mapping; otherwise the row uses
            // the note combo.
            if (mode == SoundPickerMode.GmSounds && availableSounds.Count > 0)
            {
                _soundCombo = new KiwiComboBox
                {
                    Width = 180,
                    FontSize = 13,
                    Background = Avalonia.Media.Brush.Parse(KiwiPalette.Surface),
                    Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.Text),
                };
                int selIdx = -1;
                for (int i = 0; i < availableSounds.Count; i++)
                {
                    var ds = availableSounds[i];
                    _soundCombo.Items.Add(new ComboBoxItem { Content = ds.Label, Tag = ds.MidiNote });
                    if (ds.MidiNote == entry.MidiNote) selIdx = i;
                }
                // If the entry's note is not in the mapping, the first sound is selected instead,
                // and the next SyncToEntry writes that sound's note into the entry. Selection is
                // set before the handler is attached, so building a row plays nothing.
                _soundCombo.SelectedIndex = selIdx >= 0 ? selIdx : 0;
                // Changing the sound plays it right away, as a preview.
                _soundCombo.SelectionChanged += (_, _) =>
                {
                    if (_soundCombo.SelectedItem is ComboBoxItem item && item.Tag is int midi)
                        audition(midi);
                };
                pickerControl = _soundCombo;
            }
            else
            {
                // The note combo is preselected from the entry's note and auditions on each
                // change, just like the sound combo.
                _noteCombo = BuildNoteCombo(entry.MidiNote);
                _noteCombo.SelectionChanged += (_, _) =>
                {
                    if (_noteCombo.SelectedItem is ComboBoxItem item && item.Tag is int midi)
                        audition(midi);
                };
                pickerControl = _noteCombo;
            }

            // Custom name box
            _nameBox = new TextBox
            {
                Text = entry.CustomName ?? "",
                PlaceholderText = "(optional)",
                Width = 80,
                FontSize = 13,
                Background = Avalonia.Media.Brush.Parse(KiwiPalette.Surface),
                Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.Text),
                CornerRadius = new Avalonia.CornerRadius(8),
            };

            // Note preview button
            var auditionBtn = new Button
            {
                Content = "▶",
                Padding = new Avalonia.Thickness(6, 4),
                FontSize = 13,
                Background = Avalonia.Media.Brush.Parse(KiwiPalette.Surface),
                Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.Text),
                CornerRadius = new Avalonia.CornerRadius(8),
                [ToolTip.TipProperty] = "Audition this sound",
            };
            // Plays the currently selected note, but only within the MIDI range 0–127.
            auditionBtn.Click += (_, _) =>
            {
                int midi = GetSelectedMidiNote();
                if (midi >= 0 && midi <= 127) audition(midi);
            };

            // Remove button
            var removeBtn = new Button
            {
                Content = "×",
                Padding = new Avalonia.Thickness(6, 4),
                FontSize = 13,
                Background = Avalonia.Media.Brush.Parse(KiwiPalette.Surface),
                Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.Poor),
                CornerRadius = new Avalonia.CornerRadius(8),
                [ToolTip.TipProperty] = "Remove this voice",
            };
            // Passes the row itself, so the dialog can find its index and remove the matching
            // voice.
            removeBtn.Click += (_, _) => remove(this);

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            panel.Children.Add(_roleCombo);
            panel.Children.Add(pickerControl);
            panel.Children.Add(_nameBox);
            panel.Children.Add(auditionBtn);
            panel.Children.Add(removeBtn);

            Panel = panel;
        }

        public StackPanel Panel { get; }

        /// <summary>Syncs UI values back into the entry.</summary>
        public void SyncToEntry()
        {
            // Falls back to Percussion when no role is selected.
            _entry.Role = _roleCombo.SelectedItem is ComboBoxItem roleItem && roleItem.Tag is DrumVoiceRole r
                ? r
                : DrumVoiceRole.Percussion;
            // Takes the note from whichever picker this row built.
            _entry.MidiNote = GetSelectedMidiNote();
            // Blank or whitespace-only text is stored as null; any other text is trimmed.
            _entry.CustomName = string.IsNullOrWhiteSpace(_nameBox.Text) ? null : _nameBox.Text.Trim();
        }

        /// <summary>
        /// Item index equals the MIDI note, so the matching note's index can be selected directly.
        /// A note outside 0–127 leaves index 0 selected. Octave labels start at -1; for example, 60
        /// gives 60/12-1 = 4 and NoteNames[0], so "C4", and 61 gives "C#4".
        /// </summary>
        private static KiwiComboBox BuildNoteCombo(int selectedMidiNote)
        {
            var combo = new KiwiComboBox
            {
                Width = 180,
                FontSize = 13,
                Background = Avalonia.Media.Brush.Parse(KiwiPalette.Surface),
                Foreground = Avalonia.Media.Brush.Parse(KiwiPalette.Text),
            };
            int selectedIdx = 0;
            for (int note = 0; note <= 127; note++)
            {
                int oct = note / 12 - 1;
                string label = $"{NoteNames[note % 12]}{oct}";
                combo.Items.Add(new ComboBoxItem { Content = label, Tag = note });
                if (note == selectedMidiNote)
                    selectedIdx = note;
            }
            combo.SelectedIndex = selectedIdx;
            return combo;
        }

        /// <summary>
        /// Returns 60 when the active combo has no usable selection.
        /// </summary>
        private int GetSelectedMidiNote()
        {
            if (_soundCombo is not null)
                return _soundCombo.SelectedItem is ComboBoxItem sItem && sItem.Tag is int sMidi ? sMidi : 60;
            if (_noteCombo is not null)
                return _noteCombo.SelectedItem is ComboBoxItem item && item.Tag is int nMidi ? nMidi : 60;
            return 60;
        }

        /// <summary>
        /// Roles without their own case are labelled with the enum name.
        /// </summary>
        private static string RoleLabel(DrumVoiceRole role) => role switch
        {
            DrumVoiceRole.Kick => "🥁 Kick",
            DrumVoiceRole.Snare => "🪘 Snare",
            DrumVoiceRole.HiHatClosed => "🎩 Hi-Hat Closed",
            DrumVoiceRole.HiHatOpen => "⭕ Hi-Hat Open",
            DrumVoiceRole.Tom1 => "🔵 Tom 1 (High)",
            DrumVoiceRole.Tom2 => "🔵 Tom 2 (Mid)",
            DrumVoiceRole.Tom3 => "🔵 Tom 3 (Low)",
            DrumVoiceRole.Crash => "💥 Crash",
            DrumVoiceRole.Ride => "⚪ Ride",
            DrumVoiceRole.Clap => "👏 Clap",
            DrumVoiceRole.Rimshot => "♩ Rimshot",
            DrumVoiceRole.Cowbell => "♩ Cowbell",
            DrumVoiceRole.Percussion => "♩ Percussion",
            _ => $"♩ {role}",
        };
    }
}
