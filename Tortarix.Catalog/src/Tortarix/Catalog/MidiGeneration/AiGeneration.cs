using System.Globalization;
using System.Text;
using Tortarix.Genre.Model;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Guitar;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;

namespace Tortarix.Catalog.MidiGeneration;

/// <summary>What a generation from a description knows about the spot it writes into.</summary>
public sealed record AiGenerationContext(
    MusicalKey Key,
    SectionRole Role,
    float Energy,
    int Bpm,
    int Bars,
    long LengthTicks,
    string GenreName,
    MainGenre? MainGenre,
    string? InstrumentName,
    string? HarmonicOutline,
    string? SummaryChain,
    string? PreviousMelody,
    string? OwnMelody,
    SectionRole? PreviousSectionRole,
    SectionRole? NextSectionRole,
    string? Motif,
    string? SecondaryMelody,
    string? TimeSignature,
    int? LowestNote,
    int? HighestNote,
    string? CatalogChordString);

/// <summary>A generated pattern, the summary of it kept for later generations, and whether it replaces notes.</summary>
public sealed record AiGenerationResult(ITrackPattern Pattern, string Summary, bool IsRewrite, StrumPattern? StrumPattern);

/// <summary>Texts that describe a spot of the song to the generator.</summary>
public static class AiPromptBuilder
{
    /// <summary>The kind of part a generation writes, told by the section's pattern.</summary>
    public enum InstrumentCategory
    {
        Melodic,
        Wind,
        BowedStrings,
        Guitar,
        Drums,
    }

    /// <summary>A tick count in beats, e.g. 720 → "1.5".</summary>
    public static string FormatBeats(long ticks) =>
        (ticks / (double)SequencerClock.TicksPerBeat).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The melody's outline bar by bar: the notes that start in each bar, bars split by " | ".</summary>
    public static string SerializeMelodySpine(IReadOnlyList<NoteEvent> events, int bars) =>
        string.Join(" | ", Enumerable.Range(0, Math.Max(bars, 1)).Select(bar => string.Join(" ",
            events.Where(e => e.StartTick / SequencerClock.TicksPerBar == bar).OrderBy(e => e.StartTick).Select(e => e.Note.ToString()))));

    /// <summary>The user's description followed by what the context tells about the spot.</summary>
    public static string Build(string description, InstrumentCategory category, AiGenerationContext ctx)
    {
        var text = new StringBuilder(description);
        text.Append($"\nPart: {category}{(ctx.InstrumentName is { } name ? $" ({name})" : "")}, {ctx.Role}, {ctx.Bars} bars");
        if (ctx.HarmonicOutline is { } outline) text.Append($"\nHarmony: {outline}");
        if (ctx.PreviousMelody is { } previous) text.Append($"\nPrevious {ctx.PreviousSectionRole}: {previous}");
        if (ctx.OwnMelody is { } own) text.Append($"\nCurrent: {own}");
        if (ctx.SecondaryMelody is { } other) text.Append($"\nOther part: {other}");
        if (ctx.SummaryChain is { } chain) text.Append($"\nSo far: {chain}");
        return text.ToString();
    }
}

/// <summary>
/// Generates a melodic, wind or string part from a description through the catalog's prompt
/// generation, and keeps a summary of what it wrote per section and track for the generations
/// that follow.
/// </summary>
public sealed class AiPatternService(CatalogMidiGenerationService generation, MidiPatternImporter importer)
{
    private readonly Dictionary<(int Section, string Track), string> _summaries = [];

    public async Task<AiGenerationResult> GeneratePatternAsync(
        string description, AiPromptBuilder.InstrumentCategory category, AiGenerationContext ctx, CancellationToken ct)
    {
        var result = await generation.GenerateFromPromptAsync(
            userIdea: AiPromptBuilder.Build(description, category, ctx),
            genre: ctx.GenreName,
            mood: ctx.Role.ToString().ToLowerInvariant(),
            instruments: ctx.InstrumentName is { } name ? [name] : null,
            key: ctx.Key.ToString(),
            timeSignature: null,
            tempo: "medium",
            chords: ctx.CatalogChordString,
            useCase: category.ToString().ToLowerInvariant(),
            temperature: 0.7,
            topP: null,
            variations: 1,
            ct: ct);

        var pattern = result.Outputs.Select(o => importer.Import(o, ctx.LengthTicks, "Generated")).FirstOrDefault(p => p is not null)
                      ?? throw new InvalidDataException("The generation returned no notes.");
        // The part is folded into the instrument's playable range, an octave at a time.
        if (ctx.LowestNote is int low && ctx.HighestNote is int high && high - low >= 12)
            foreach (var note in pattern.Events.ToList())
            {
                int midi = note.MidiNote;
                while (midi < low) midi += 12;
                while (midi > high) midi -= 12;
                pattern.ReplaceNote(note, note with { Note = Theory.Core.Note.FromMidi(midi) });
            }

        var notes = pattern.Events;
        string summary = $"{notes.Count} notes, {Theory.Core.Note.NameFromMidi(notes.Min(n => n.MidiNote))}–{Theory.Core.Note.NameFromMidi(notes.Max(n => n.MidiNote))}";
        return new AiGenerationResult(pattern, summary, false, null);
    }

    public void RecordSummary(int sectionIndex, SectionRole role, string trackName, string summary)
    {
        if (!string.IsNullOrEmpty(summary))
            _summaries[(sectionIndex, trackName)] = $"{role}: {summary}";
    }

    /// <summary>The summaries of the track's earlier sections, in order; null when there are none.</summary>
    public string? GetSummaryChain(int sectionIndex, string trackName)
    {
        var earlier = _summaries.Where(s => s.Key.Track == trackName && s.Key.Section < sectionIndex)
            .OrderBy(s => s.Key.Section).Select(s => s.Value).ToList();
        return earlier.Count > 0 ? string.Join("; ", earlier) : null;
    }

    public void ClearSummaries() => _summaries.Clear();
}
