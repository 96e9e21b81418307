using System.Text.RegularExpressions;
using Tortarix.Core;
using Tortarix.Core.Instruments;
using Tortarix.Genre.Model;

namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Finds the installed instrument that best fits a name, a General MIDI family or a genre's
/// instrument entry, and returns its id (null when nothing fits).
/// </summary>
public sealed class InstrumentMatcher
{
    private readonly IInstrumentLibrary _library;

    public InstrumentMatcher(IInstrumentLibrary library) => _library = library;

    /// <summary>The instrument sharing the most words with the name (name, category, tags); an equal name wins.</summary>
    public string? FindBestMatch(string name) => Best(_library.GetAll(), name, null, requireWords: true);

    /// <summary>
    /// An instrument of the family; among several, the one with the program, then the one sharing
    /// the most words with the name. With none of the family installed, a name match of any family.
    /// </summary>
    public string? FindBestMatch(GeneralMidiFamily family, string? name, int? gmProgram = null)
    {
        var all = _library.GetAll();
        var ofFamily = all.Where(i => i.MidiFamily == family).ToList();
        return ofFamily.Count > 0
            ? Best(ofFamily, name, gmProgram, requireWords: false)
            : name is null ? null : Best(all, name, gmProgram, requireWords: true);
    }

    /// <summary>The instrument for one of a genre's signature or typical instruments.</summary>
    public string? FindBestMatch(GenreInstrument info) =>
        FindBestMatch(info.Family, info.Name, info.GeneralMidiProgram);

    private static string? Best(IEnumerable<InstrumentInfo> candidates, string? name, int? gmProgram, bool requireWords)
    {
        var words = Words(name);
        var best = candidates
            .Select(i => (Info: i, Score: Score(i, name, words, gmProgram)))
            .OrderByDescending(x => x.Score)
            .FirstOrDefault();
        if (best.Info is null || (requireWords && best.Score == 0)) return null;
        return best.Info.Id;
    }

    private static int Score(InstrumentInfo info, string? name, HashSet<string> words, int? gmProgram)
    {
        var score = 0;
        if (name is not null && info.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) score += 100;
        if (gmProgram is not null && info.GeneralMidiProgram == gmProgram) score += 10;
        var own = Words(info.Name);
        own.UnionWith(Words(info.Category));
        foreach (var tag in info.Tags) own.UnionWith(Words(tag));
        score += own.Count(words.Contains);
        return score;
    }

    private static HashSet<string> Words(string? text) =>
        text is null ? [] : [.. Regex.Matches(text.ToLowerInvariant(), @"\w+").Select(m => m.Value)];
}
