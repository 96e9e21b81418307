using Avalonia.Input;
using Tortarix.Audio.Midi;

namespace Tortarix.UI.SessionComposer;

/// <summary>
/// Qwerty keyboard inside the session window as a recording input source.
/// Maps the home row + top row (musician-style) to MIDI notes, and emits
/// raw input events that the session recording service treats identically
/// to incoming MIDI keyboard events.
///
/// Layout (white = home row, black = top row):
///
///     Offset:  0   1    2   3   4    5   6   7    8   9   10   11  12   13  14   15   16
///     Note:    C   C#   D   D#  E    F   F#  G    G#  A   A#   B   C+   C#+ D+   D#+  E+
///     Key:     A   W    S   E   D    F   T   G    Y   H   U    J   K    O   L    P    ;
/// </summary>
internal sealed class QwertyPianoInput : IDisposable
{
    public event Action<RawMidiInputEvent>? NoteReceived;

    private readonly InputElement _target;
    private readonly SessionComposerViewModel _vm;
    private readonly HashSet<int> _heldNotes = new();
    private readonly Dictionary<Key, int> _heldKeyNotes = new();
    public float Velocity { get; set; } = 0.8f;

    public QwertyPianoInput(InputElement target, SessionComposerViewModel vm)
    {
        _target = target;
        _vm = vm;
        // Tunnel routing lets these handlers see keys before child controls consume them, so
        // focused buttons or panels do not swallow note keys.
        _target.AddHandler(InputElement.KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _target.AddHandler(InputElement.KeyUpEvent, OnKeyUp, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    public void Dispose()
    {
        _target.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        _target.RemoveHandler(InputElement.KeyUpEvent, OnKeyUp);
        // Sends a note-off for every still-held note so the recording service is not left with
        // notes that never end. ToArray copies the set first, so handlers that run during the loop
        // do not iterate a live collection.
        foreach (var n in _heldNotes.ToArray())
        {
            NoteReceived?.Invoke(new RawMidiInputEvent(n, 0f, false));
        }
        _heldNotes.Clear();
        _heldKeyNotes.Clear();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Octave shift keys: Z / F6 = down, X / F7 = up.
        if (e.Key is Key.Z or Key.F6)
        {
            // Floors the base at 24. From 36, Z gives 24; pressing it again stays at 24.
            _vm.QwertyBaseMidi = Math.Max(24, _vm.QwertyBaseMidi - 12);
            e.Handled = true;
            return;
        }
        if (e.Key is Key.X or Key.F7)
        {
            // Caps the base at 96; the highest key, offset 16, then gives MIDI 112.
            _vm.QwertyBaseMidi = Math.Min(96, _vm.QwertyBaseMidi + 12);
            e.Handled = true;
            return;
        }

        if (!QwertyPianoLayout.KeyToOffset.TryGetValue(e.Key, out var offset)) return;
        var midi = _vm.QwertyBaseMidi + offset;
        // Drops notes outside the MIDI 0–127 range, which a base set elsewhere could produce.
        if (midi < 0 || midi > 127) return;
        // A note already held fails to add, so key auto-repeat never sends a second note-on. The
        // key is still marked handled so it does not reach other handlers.
        if (!_heldNotes.Add(midi))
        {
            e.Handled = true;
            return; // ignore auto-repeat
        }
        // Records which note this key actually started, so key-up releases that note even if the
        // octave changed in between.
        _heldKeyNotes[e.Key] = midi;
        NoteReceived?.Invoke(new RawMidiInputEvent(midi, Velocity, true));
        e.Handled = true;
    }

    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (!QwertyPianoLayout.KeyToOffset.TryGetValue(e.Key, out var offset)) return;
        // Falls back to the current base when the key has no recorded note, for example when its
        // key-down was skipped.
        var midi = _heldKeyNotes.Remove(e.Key, out var heldMidi) ? heldMidi : _vm.QwertyBaseMidi + offset;
        // Only releases notes this input started, so a stray key-up sends no unmatched note-off.
        if (!_heldNotes.Remove(midi)) return;
        NoteReceived?.Invoke(new RawMidiInputEvent(midi, 0f, false));
        e.Handled = true;
    }
}

/// <summary>Shared layout: key → chromatic offset from base.</summary>
internal static class QwertyPianoLayout
{
    public static readonly IReadOnlyDictionary<Key, int> KeyToOffset = new Dictionary<Key, int>
    {
        [Key.A] = 0,    // C
        [Key.W] = 1,    // C#
        [Key.S] = 2,    // D
        [Key.E] = 3,    // D#
        [Key.D] = 4,    // E
        [Key.F] = 5,    // F
        [Key.T] = 6,    // F#
        [Key.G] = 7,    // G
        [Key.Y] = 8,    // G#
        [Key.H] = 9,    // A
        [Key.U] = 10,   // A#
        [Key.J] = 11,   // B
        [Key.K] = 12,   // C+
        [Key.O] = 13,   // C#+
        [Key.L] = 14,   // D+
        [Key.P] = 15,   // D#+
        [Key.OemSemicolon] = 16, // E+
    };

    /// <summary>
    /// Returns the first key mapped to the offset, or null when no key plays it (outside 0–16).
    /// </summary>
    public static string? LabelForOffset(int offset)
    {
        foreach (var (key, off) in KeyToOffset)
            if (off == offset) return KeyLabel(key);
        return null;
    }

    private static string KeyLabel(Key key) => key switch
    {
        Key.OemSemicolon => ";",
        _ => key.ToString(),
    };
}
