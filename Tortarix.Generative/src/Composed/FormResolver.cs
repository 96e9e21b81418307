using System.Collections.Immutable;
using Tortarix.Genre.Model;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Composed;

/// <summary>
/// Löst die optionale <see cref="ComposedOptions.Form"/>-Liste gegen
/// einen Genre-Default auf, falls der Aufrufer keine Form vorgegeben hat.
/// Ergebnis ist eine nicht-leere Liste von <see cref="FormSection"/>-Einträgen
/// mit Rolle und Takt-Anzahl.
/// </summary>
public static class FormResolver
{
    /// <summary>
    /// Wenn <paramref name="form"/> nicht leer ist, kommt sie unverändert
    /// zurück: Overrides pro Section (<see cref="FormSection.PeakPositionOverride"/>,
    /// <see cref="FormSection.PeakHeightOverride"/>,
    /// <see cref="FormSection.ContourOverride"/>) bleiben erhalten.
    /// Sonst wird aus der ersten Rolle von <paramref name="genre"/>.SongStructure.DefaultArrangement
    /// und der typischen Phrasenlänge eine Form gebaut, die die
    /// Gesamtlänge abdeckt.
    /// </summary>
    public static IReadOnlyList<FormSection> Resolve(
        ImmutableArray<FormSection> form,
        GenreProfile genre,
        long lengthTicks)
    {
        // A default (uninitialised) array counts as empty here, so it also falls back to the
        // genre-built form instead of throwing.
        if (!form.IsDefaultOrEmpty)
        {
            return form;
        }

        // Clamped to at least one bar; a zero or negative phrase length would keep the loop below
        // from ever advancing.
        var phraseBars = Math.Max(1, genre.TypicalPhraseLengthBars);
        // Integer division drops a trailing partial bar, and anything shorter than one bar still
        // yields one bar, so the result is never empty.
        var lengthBars = Math.Max(1, (int)(lengthTicks / SequencerClock.TicksPerBar));

        var defaultRole = genre.SongStructure.DefaultArrangement.IsDefaultOrEmpty
            ? SectionRole.Verse
            : genre.SongStructure.DefaultArrangement[0];

        var result = new List<FormSection>();
        var consumed = 0;
        while (consumed < lengthBars)
        {
            // The last section takes only what remains, e.g. 10 bars with 4-bar phrases gives 4,
            // 4, 2.
            var take = Math.Min(phraseBars, lengthBars - consumed);
            result.Add(new FormSection
            {
                Role = defaultRole,
                Bars = take,
            });
            consumed += take;
        }

        return result;
    }
}
