using Avalonia;
using Avalonia.Controls;
using Tortarix.Generative;
using Tortarix.Generative.Grading;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Services;
using Tortarix.UI.Harmony.Chords;
using Tortarix.UI.Harmony.Grading;

namespace Tortarix.UI.Instruments.Shared.ComposeTools;

/// <summary>
/// The Improve pane: grades the editor's line (the grid marks each note by its grade) and offers
/// the <see cref="MelodyImprover"/> fixes, each applied as one undoable edit and graded again.
/// </summary>
internal sealed class ImproveComposePane : IComposeTool
{
    private readonly IMelodicEditor _editor;
    private readonly HarmonicChordStripService _chordStrip;
    private readonly MelodyGradingService _grading;
    private readonly GeneratorPanel _toolbar;

    public ImproveComposePane(IMelodicEditor editor, HarmonicChordStripService chordStrip,
        MelodyGradingService grading, GeneratorPanel toolbar)
    {
        _editor = editor;
        _chordStrip = chordStrip;
        _grading = grading;
        _toolbar = toolbar;
    }

    public Control Build()
    {
        var summary = ComposePaneBuilders.InfoLabel("Grade the line against the chords, then pick a fix.");
        var panel = new StackPanel { Margin = new Thickness(12, 4), Spacing = 4 };
        panel.Children.Add(summary);
        // A null fix only grades and changes no notes.
        panel.Children.Add(ComposePaneBuilders.BuildApplyButton("Grade", () => Run(summary, null)));

        panel.Children.Add(ComposePaneBuilders.SectionHeader("Fixes"));
        // Every fix receives the notes and the pattern, but only Variation uses the pattern, for
        // its locked notes and length.
        var fixes = new (string Title, string Subtitle, Func<IReadOnlyList<NoteEvent>, Pattern, IReadOnlyList<NoteEvent>> Fix)[]
        {
            ("Fix stray notes", "Out-of-key notes move to the nearest fitting note",
                (notes, _) => MelodyImprover.FixStrayNotes(notes, _editor.CurrentKey, SectionChords(), Low, High)),
            ("Resolve the ending", "The last note comes home to the chord",
                (notes, _) => MelodyImprover.ResolveEnding(notes, _editor.CurrentKey, SectionChords(), Low, High)),
            ("Follow the chords", "Big leaps against the bass move by octaves",
                (notes, _) => MelodyImprover.FollowChordContour(notes, _editor.CurrentKey, SectionChords(), Low, High)),
            ("Variation", "A new line in the same style; locked notes stay",
                (notes, pattern) => MelodyImprover.Variation(notes, [.. pattern.LockedNotes().Select(l => l.Note)],
                    _editor.CurrentKey, Low, High, pattern.LengthTicks, Random.Shared)),
        };
        // Two columns lay the four fixes out two by two.
        var cards = fixes.Select(f => (Control)ComposePaneBuilders.BuildStyleCard(f.Title, f.Subtitle, () => Run(summary, f.Fix))).ToList();
        panel.Children.Add(ComposePaneBuilders.BuildCardGrid(cards, 2));
        return panel;
    }

    /// <summary>
    /// Low and High read the range on every call, so a changed range applies to the next fix.
    /// </summary>
    private int Low => _editor.GenerationMidiRange.Min;
    private int High => _editor.GenerationMidiRange.Max;

    /// <summary>Applies the fix (if any) to the whole pattern, then grades and reports the result.</summary>
    private void Run(TextBlock summary, Func<IReadOnlyList<NoteEvent>, Pattern, IReadOnlyList<NoteEvent>>? fix)
    {
        try
        {
            _toolbar.ClearError();
            var pattern = _editor.Pattern;
            if (pattern is null)
            {
                _toolbar.ShowError("No pattern loaded.");
                return;
            }

            if (fix is not null)
            {
                // ToList makes a fresh list. A fix that hands that same list back is treated as no
                // change.
                var before = pattern.EventsOrdered().ToList();
                var after = fix(before, pattern);
                // When nothing changed, no edit is recorded, so undo gets no empty step.
                if (!ReferenceEquals(before, after))
                    _editor.ReplaceNotes(before, after);
            }

            // Grading runs after the replace, so the summary and the grid marks reflect the fixed
            // line.
            summary.Text = Describe(_grading.Grade(_editor));
            _editor.RefreshAll();
        }
        catch (Exception ex) { _toolbar.ShowError("Improve failed: " + ex.Message); }
    }

    private static string Describe(SectionGrade grade)
    {
        if (grade.Notes.Count == 0) return "No notes to grade yet.";
        // The note count is checked first, so an empty line reports no notes even when there are
        // no chords.
        if (!grade.HarmonicAveragingEligible) return "Add chords to the chord strip to grade against them.";
        int unexplained = grade.Notes.Count(n => n.Status == GradeStatus.Unexplained);
        // Average needs at least one note, and the check above guarantees it. P0 shows 0.834 as
        // about 83%, formatted by the current culture.
        double average = grade.Notes.Average(n => n.Combined);
        return unexplained == 0
            ? $"{grade.Notes.Count} notes, all explained — score {average:P0}."
            : $"{grade.Notes.Count} notes, {unexplained} unexplained — score {average:P0}.";
    }

    private IReadOnlyList<HarmonicSlot> SectionChords() => _chordStrip.SectionProgression;
}
