using Avalonia.Controls;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;
using Tortarix.UI.Instruments.Piano;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// The editing surface every melodic editor hosts: the key strip and the note grid on one shared
/// viewport, the velocity lane under the grid and the keyboard hint bar at the bottom. It passes
/// the editor's state down to its parts and raises the grid's note events as its own.
/// </summary>
internal sealed class EditorGridPanel : DockPanel
{
    private MusicalKey _currentKey = MusicalKey.CMajor;

    public EditorGridPanel(IMidiOutput midiOutput, EditorServices editorServices)
    {
        Viewport = new PianoRollViewport();
        NoteGrid = new NoteGrid(editorServices) { Viewport = Viewport, MidiOutput = midiOutput };
        KeyStrip = new PianoKeyStrip { Viewport = Viewport, MidiOutput = midiOutput };
        VelocityLane = new VelocityLane(NoteGrid) { IsVisible = false };
        HintBar = new KeyboardHintBar(() => DrawDuration);

        // Docking gives every part a finite size (the grid and the strip take all they are offered):
        // the hint bar across the bottom, the strip on the left, the lane under the grid only.
        SetDock(HintBar, Dock.Bottom);
        SetDock(KeyStrip, Dock.Left);
        SetDock(VelocityLane, Dock.Bottom);
        Children.Add(HintBar);
        Children.Add(KeyStrip);
        Children.Add(VelocityLane);
        Children.Add(NoteGrid);

        NoteGrid.NoteAdded += n => NoteAdded?.Invoke(n);
        NoteGrid.NoteRemoved += n => NoteRemoved?.Invoke(n);
        NoteGrid.NoteModified += (before, after) =>
        {
            VelocityLane.InvalidateVisual();
            NoteModified?.Invoke(before, after);
        };
        NoteGrid.DrawDurationChanged += d =>
        {
            KeyStrip.DrawDuration = d;
            DrawDurationChanged?.Invoke(d);
        };
        // The strip and the lane draw from the same viewport, so they follow the grid's scroll and zoom.
        NoteGrid.ViewportChanged += () =>
        {
            KeyStrip.InvalidateVisual();
            VelocityLane.InvalidateVisual();
        };
        HintBar.OctaveChanged += octave =>
        {
            NoteGrid.HintOctave = octave;
            NoteGrid.InvalidateVisual();
        };
    }

    public NoteGrid NoteGrid { get; }
    public PianoKeyStrip KeyStrip { get; }
    public PianoRollViewport Viewport { get; }
    public KeyboardHintBar HintBar { get; }
    public VelocityLane VelocityLane { get; }

    public Pattern? Pattern
    {
        get => NoteGrid.Pattern;
        set
        {
            if (ReferenceEquals(NoteGrid.Pattern, value)) return;
            NoteGrid.Pattern = value;
            NoteGrid.Interaction.ClearSelection();
            RefreshAll();
        }
    }

    public MusicalKey CurrentKey
    {
        get => _currentKey;
        set
        {
            _currentKey = value;
            NoteGrid.CurrentKey = value;
            KeyStrip.CurrentKey = value;
            HintBar.Key = value;
        }
    }

    public long InsertCursorTick => NoteGrid.InsertCursorTick;

    public string InstrumentId
    {
        get => NoteGrid.InstrumentId;
        set { NoteGrid.InstrumentId = value; KeyStrip.InstrumentId = value; }
    }

    public int TrackId
    {
        get => NoteGrid.TrackId;
        set { NoteGrid.TrackId = value; KeyStrip.TrackId = value; }
    }

    /// <summary>The instrument's playable notes; (-1, -1) for no limit. Edits are clamped to it and keys outside it are dimmed.</summary>
    public (int Low, int High) PlayableRange
    {
        get => NoteGrid.PlayableRange;
        set { NoteGrid.PlayableRange = value; KeyStrip.PlayableRange = value; }
    }

    public long DrawDuration
    {
        get => NoteGrid.DrawDuration;
        set => NoteGrid.DrawDuration = value;
    }

    public event Action<long>? DrawDurationChanged;

    public long PlayheadTick
    {
        get => NoteGrid.PlayheadTick;
        set { NoteGrid.PlayheadTick = value; NoteGrid.InvalidateVisual(); }
    }

    public bool ShowGuides
    {
        get => NoteGrid.ShowGuides;
        set => NoteGrid.ShowGuides = value;
    }

    public bool ShowVelocityLane
    {
        get => VelocityLane.IsVisible;
        set => VelocityLane.IsVisible = value;
    }

    public bool ReadOnly
    {
        get => NoteGrid.ReadOnly;
        set => NoteGrid.ReadOnly = value;
    }

    public event Action<NoteEvent>? NoteAdded;
    public event Action<NoteEvent>? NoteRemoved;
    public event Action<NoteEvent, NoteEvent>? NoteModified;

    public void RefreshAll()
    {
        NoteGrid.InvalidateVisual();
        KeyStrip.InvalidateVisual();
        VelocityLane.InvalidateVisual();
    }
}
