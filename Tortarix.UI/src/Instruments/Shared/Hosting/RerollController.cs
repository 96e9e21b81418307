using Avalonia.Input;
using Tortarix.Sequencer.Midi;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Style;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// Rerolls the pitches of the selected notes: each unlocked note takes another tone of the key
/// within the genre's largest leap, inside the instrument's range, as one undoable edit. The key
/// is R without modifiers (R is free in the editors' bindings). It runs first in the host's key chain.
/// </summary>
internal sealed class RerollController
{
    /// <summary>The leap allowed when no genre sets one (a fifth).</summary>
    private const int DefaultMaxLeap = 7;

    private readonly CompositionService _composition;
    private readonly GenreService _genre;
    private readonly IInstrumentCapabilities _capabilities;
    private readonly Random _random = new();

    public RerollController(CompositionService composition, GenreService genre, IInstrumentCapabilities capabilities)
    {
        _composition = composition;
        _genre = genre;
        _capabilities = capabilities;
    }

    /// <summary>The melodic editor the host has bound; rerolls act on its selection.</summary>
    public IMelodicEditor? Editor { get; set; }

    public bool HandleKeyDown(KeyEventArgs e)
    {
        if (e.Key != Key.R || e.KeyModifiers != KeyModifiers.None) return false;
        if (Editor is not { Pattern: { } pattern } editor || _composition.CurrentTrack is { IsReadOnly: true }) return false;

        var selected = editor.SelectedNotes.Where(n => pattern.IndexOf(n) is var i && i >= 0 && !pattern.IsNoteLocked(i)).ToList();
        if (selected.Count == 0) return false;

        var scale = _composition.Key.Scale;
        int leap = _genre.ActiveGenre?.MaxLeapSemitones is int max and > 0 ? max : DefaultMaxLeap;
        var (low, high) = _capabilities.GetKeyRange(editor.InstrumentId) ?? (0, 127);
        var rerolled = new List<NoteEvent>(selected.Count);
        foreach (var note in selected)
        {
            var choices = Enumerable.Range(note.MidiNote - leap, 2 * leap + 1)
                .Where(m => m != note.MidiNote && m >= low && m <= high && scale.Contains(Note.FromMidi(m).Pitch))
                .ToList();
            rerolled.Add(choices.Count == 0 ? note : note with { Note = Note.FromMidi(choices[_random.Next(choices.Count)]) });
        }

        editor.ReplaceNotes(selected, rerolled);
        editor.SetSelectedNotes(rerolled);
        if (_composition.CurrentTrack is { } track) _composition.NotifyTrackContentChanged(track);
        return true;
    }
}
