/*
 * Catalogues every name a script may use (six handlers, the keywords, the built-in functions and
 * the preset values) as ScriptSymbol records. Each record holds the written name, its kind, a
 * signature, a one-line summary and, for names allowed only inside certain handlers, a scope note.
 * ScriptVocabulary builds that catalogue once into a single ordered list and serves it four ways:
 * whole, filtered to functions, by case-insensitive prefix for autocomplete, and by exact name.
 * ScriptStarters relies on the exact lookup. It finds a handler by its full header text, such as
 * "on beat", and each starter value by name, then writes their summaries as comments.
 */
namespace Tortarix.Generative.Scripting;

/// <summary>What kind of thing a name in the script is.</summary>
public enum ScriptSymbolKind { Keyword, Handler, Function, Value, Command }

/// <summary>
/// One thing a script can use — a keyword, a handler, a built-in function, or a preset
/// value — with the line and one-line teaching that goes alongside it.
/// </summary>
/// <param name="Name">How it's written in a script.</param>
/// <param name="Kind">Keyword, handler, function, or value.</param>
/// <param name="Signature">The shape, e.g. <c>euclid(step, pulses, steps)</c>.</param>
/// <param name="Summary">What it's for, in plain words.</param>
/// <param name="ScopeNote">
/// Where it can be used, when only inside certain handlers; unset otherwise.
/// </param>
public sealed record ScriptSymbol(
    string Name,
    ScriptSymbolKind Kind,
    string Signature,
    string Summary,
    string? ScopeNote = null);

/// <summary>
/// Everything the scripting language has, in one place — what the editor's reference
/// panel shows, that its buttons insert from, and that stays in step with the
/// interpreter next door.
/// </summary>
/// <remarks>
/// Keeping this honest is the whole point of it; two copies of the truth is how
/// documentation lies. Adding a built-in belongs here.
/// </remarks>
public static class ScriptVocabulary
{
    /// <summary>
    /// Filled by Build() in the static initializer, before any member of the class is first used,
    /// and shared by every member below. The property has only a getter, so nothing replaces the
    /// list afterwards. The list keeps Build's declaration order: handlers, then keywords,
    /// functions and preset values. A full listing and every Match result come out in that order,
    /// and Find returns the earliest entry if a name ever appeared twice.
    /// </summary>
    public static IReadOnlyList<ScriptSymbol> All { get; } = Build();

    /// <summary>
    /// Re-filters All each time it is enumerated rather than holding a copy, so every use costs one
    /// pass over the whole catalogue. Only entries declared with ScriptSymbolKind.Function pass,
    /// from emit_note, mute and log through helpers such as euclid or place_open, in their declared
    /// order. Handlers, keywords and preset values are left out. A caller that enumerates it
    /// repeatedly may want to materialise it once with ToList.
    /// </summary>
    public static IEnumerable<ScriptSymbol> Functions => All.Where(s => s.Kind == ScriptSymbolKind.Function);

    /// Everything the editor's autocomplete can offer for what the user has typed so far.
    public static IReadOnlyList<ScriptSymbol> Match(string prefix) => string.IsNullOrEmpty(prefix)
        ? All
        : All.Where(s => s.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Uses ordinal, case-sensitive equality, unlike Match above. Match ignores case and accepts
    /// any prefix: Match("EM") yields emit_note, and an empty or null prefix returns All itself
    /// rather than a filtered copy. Here, Find("on beat") returns the handler, but Find("On Beat")
    /// and Find("beat") both return null. Handler names include the "on " and its space, so callers
    /// must pass the whole header as written. The scan walks All in order and stops at the first
    /// hit. A null result is normal, and ScriptStarters.Body and HandlerDoc simply skip the text
    /// for that name.
    /// </summary>
    public static ScriptSymbol? Find(string name) => All.FirstOrDefault(s => s.Name == name);

    /// <summary>
    /// Returns the catalogue as a collection expression typed IReadOnlyList, grouped by kind under
    /// section comments; the group order becomes the order of All. The fifth argument, the scope
    /// note, is given only to names tied to particular handlers and is null for everything else.
    /// These are chord_tone, arp_tone, the five chord_ values, the per-note source_ values from
    /// source_pitch to source_beat_in_bar, source_run_length and is_run_start. Summaries are
    /// appended after "# " or "#   " and followed by a newline in starter bodies. A line break
    /// inside a summary would therefore leave its remainder outside the script comment.
    /// </summary>
    private static IReadOnlyList<ScriptSymbol> Build() =>
    [
        // ---- Handlers ----
        new("on init", ScriptSymbolKind.Handler, "on init … end",
            "Runs once before anything else — set up variables here."),
        new("on bar", ScriptSymbolKind.Handler, "on bar … end",
            "Runs once for every bar in the clip."),
        new("on beat", ScriptSymbolKind.Handler, "on beat … end",
            "Runs once for every beat in the clip."),
        new("on source_note", ScriptSymbolKind.Handler, "on source_note … end",
            "Runs once for every note the master plays, in time order."),
        new("on source_chord", ScriptSymbolKind.Handler, "on source_chord … end",
            "Runs once for every chord played in the master track."),
        new("on harmonic_chord", ScriptSymbolKind.Handler, "on harmonic_chord … end",
            "Runs once for every chord in the song's chord progression."),

        // ---- Keywords ----
        new("var", ScriptSymbolKind.Keyword, "var name = value",
            "Name a value you'll reuse."),
        new("if", ScriptSymbolKind.Keyword, "if condition … end",
            "Do something only when a condition holds."),
        new("else", ScriptSymbolKind.Keyword, "else …",
            "The other branch of an if."),
        new("repeat", ScriptSymbolKind.Keyword, "repeat count … end",
            "Repeat a block a fixed number of times."),
        new("as", ScriptSymbolKind.Keyword, "repeat count as i … end",
            "Names the repeat counter (0, 1, 2 …) so each pass can differ."),
        new("end", ScriptSymbolKind.Keyword, "end",
            "Closes a handler, if, or repeat block."),
        new("and", ScriptSymbolKind.Keyword, "a and b",
            "True when both sides are true."),
        new("or", ScriptSymbolKind.Keyword, "a or b",
            "True when either side is true."),
        new("not", ScriptSymbolKind.Keyword, "not a",
            "Flips true and false."),
        new("true", ScriptSymbolKind.Keyword, "true", "The yes value."),
        new("false", ScriptSymbolKind.Keyword, "false", "The no value."),

        // ---- Built-in functions ----
        new("emit_note", ScriptSymbolKind.Function, "emit_note(pitch, beat, length?, velocity?)",
            "Place a note. length defaults to 1 beat, velocity to 0.8."),
        new("mute", ScriptSymbolKind.Function, "mute(on)",
            "Mute or unmute this generated track — the only way to mute it."),
        new("log", ScriptSymbolKind.Function, "log(value)",
            "Write a line to the console below — handy for peeking at values."),

        new("random", ScriptSymbolKind.Function, "random()",
            "A number from 0 to 1. Reproducible for a given seed."),
        new("min", ScriptSymbolKind.Function, "min(a, b)", "The smaller of two numbers."),
        new("max", ScriptSymbolKind.Function, "max(a, b)", "The larger of two numbers."),
        new("clamp", ScriptSymbolKind.Function, "clamp(value, low, high)",
            "Keep a value within a range."),
        new("round", ScriptSymbolKind.Function, "round(x)", "Round to the nearest whole number."),
        new("floor", ScriptSymbolKind.Function, "floor(x)", "Round down."),
        new("ceil", ScriptSymbolKind.Function, "ceil(x)", "Round up."),
        new("abs", ScriptSymbolKind.Function, "abs(x)", "Distance from zero (drops the sign)."),
        new("sin", ScriptSymbolKind.Function, "sin(x)",
            "Sine — for smooth, wavy motion."),
        new("cos", ScriptSymbolKind.Function, "cos(x)", "Cosine — for smooth, wavy motion."),

        new("chord_tone", ScriptSymbolKind.Function, "chord_tone(n)",
            "A note from the chord: 1 = root, 3 = third, 5 = fifth, 7 = seventh.",
            "Only inside 'on source_chord' or 'on harmonic_chord'."),
        new("arp_tone", ScriptSymbolKind.Function, "arp_tone(step, octaves)",
            "Walks the chord's notes for an arpeggio, climbing through octaves.",
            "Only inside 'on source_chord' or 'on harmonic_chord'."),
        new("nearest_harmony_tone", ScriptSymbolKind.Function, "nearest_harmony_tone(pitch)",
            "Nudges a pitch to the closest note of the chord playing here."),
        new("scale_degree", ScriptSymbolKind.Function, "scale_degree(n)",
            "A note from the key's scale: 1 = the home note, 2 = the next, and so on."),
        new("in_key", ScriptSymbolKind.Function, "in_key(pitch)",
            "True when a pitch belongs to the song's key."),
        new("snap_to_key", ScriptSymbolKind.Function, "snap_to_key(pitch)",
            "Pulls a pitch to the nearest note in the key."),

        new("subdivide", ScriptSymbolKind.Function, "subdivide(n)",
            "The length of one of n equal parts of a beat — subdivide(4) is a 1/16."),
        new("euclid", ScriptSymbolKind.Function, "euclid(step, pulses, steps)",
            "Even rhythm gate: true when this step is one of the spread-out hits."),
        new("metric_accent", ScriptSymbolKind.Function, "metric_accent(beat)",
            "How strong a beat position feels, 0 to 1 — downbeats heaviest. Good for velocity."),
        new("humanize", ScriptSymbolKind.Function, "humanize(value, amount)",
            "Adds a little random wobble (±amount) for a less mechanical feel."),
        new("chance", ScriptSymbolKind.Function, "chance(p)",
            "True p of the time — chance(0.25) fires a quarter of the time."),
        new("pick", ScriptSymbolKind.Function, "pick(a, b, …)",
            "Picks one of the given values at random."),

        new("source_run_length", ScriptSymbolKind.Function, "source_run_length(max_gap?)",
            "Beats from this note through a run of the same repeated note. "
            + "max_gap (beats) bridges gaps — 0 (default) joins only touching notes; pass a 16th "
            + "to merge staccato repeats.",
            "Only inside 'on source_note'."),
        new("is_run_start", ScriptSymbolKind.Function, "is_run_start(max_gap?)",
            "True when this note begins such a run. Use the same max_gap as "
            + "source_run_length so a pad emits once per run, not per repeat.",
            "Only inside 'on source_note'."),

        new("place_open", ScriptSymbolKind.Function, "place_open(pitch)",
            "The same note, moved up or down whole octaves into a register the rest of the mix leaves open."),
        new("mix_crowded", ScriptSymbolKind.Function, "mix_crowded(pitch)",
            "True when other tracks are already busy around this pitch — somewhere else "
            + "will be heard better."),
        new("mix_busy_at", ScriptSymbolKind.Function, "mix_busy_at(beat)",
            "True when another track already plays on this beat. Use it to fill the "
            + "gaps instead of doubling what's there."),

        // ---- Preset values ----
        new("bar_index", ScriptSymbolKind.Value, "bar_index", "Which bar is running, starting at 1."),
        new("beat_index", ScriptSymbolKind.Value, "beat_index", "Which beat is running, starting at 1."),
        new("bar_count", ScriptSymbolKind.Value, "bar_count", "How many bars the clip has."),
        new("source_density", ScriptSymbolKind.Value, "source_density",
            "How busy the master is, 0 (empty) to 1 (a note every beat)."),
        new("source_low", ScriptSymbolKind.Value, "source_low", "The lowest pitch the master plays."),
        new("source_high", ScriptSymbolKind.Value, "source_high", "The highest pitch the master plays."),
        new("mix_density", ScriptSymbolKind.Value, "mix_density",
            "How busy the rest of the mix is, 0 (empty) to 1 (a note every beat). Same scale as source_density."),
        new("mix_low", ScriptSymbolKind.Value, "mix_low",
            "The lowest pitch any other track plays. Drums don't count — their numbers aren't pitches."),
        new("mix_high", ScriptSymbolKind.Value, "mix_high",
            "The highest pitch any other track plays. Drums don't count — their numbers aren't pitches."),
        new("source_pitch", ScriptSymbolKind.Value, "source_pitch",
            "The current master note's pitch.", "Only inside 'on source_note'."),
        new("source_beat", ScriptSymbolKind.Value, "source_beat",
            "Where the current master note sits, in beats.", "Only inside 'on source_note'."),
        new("source_length", ScriptSymbolKind.Value, "source_length",
            "The current master note's length, in beats.", "Only inside 'on source_note'."),
        new("source_velocity", ScriptSymbolKind.Value, "source_velocity",
            "The current master note's velocity, 0 to 1.", "Only inside 'on source_note'."),
        new("source_bar", ScriptSymbolKind.Value, "source_bar",
            "Which bar the current master note falls in, starting at 1.",
            "Only inside 'on source_note'."),
        new("source_beat_in_bar", ScriptSymbolKind.Value, "source_beat_in_bar",
            "The current master note's beat within its bar, starting at 1.",
            "Only inside 'on source_note'."),
        new("is_downbeat", ScriptSymbolKind.Value, "is_downbeat", "True on beat 1 of a bar."),
        new("is_offbeat", ScriptSymbolKind.Value, "is_offbeat",
            "True between the beats — the syncopated spots."),
        new("position_in_bar", ScriptSymbolKind.Value, "position_in_bar",
            "How far through the bar you are, 0 to 1."),
        new("chord_root", ScriptSymbolKind.Value, "chord_root",
            "The chord's root — its base note, as a pitch.",
            "Only inside 'on source_chord' or 'on harmonic_chord'."),
        new("chord_quality", ScriptSymbolKind.Value, "chord_quality",
            "The chord's flavour as text: \"major\", \"minor\", \"dom7\" …",
            "Only inside 'on source_chord' or 'on harmonic_chord'."),
        new("chord_size", ScriptSymbolKind.Value, "chord_size",
            "How many notes the chord has (3 for a triad, 4 for a seventh).",
            "Only inside 'on source_chord' or 'on harmonic_chord'."),
        new("chord_beat", ScriptSymbolKind.Value, "chord_beat",
            "Where the chord starts, in beats.",
            "Only inside 'on source_chord' or 'on harmonic_chord'."),
        new("chord_length", ScriptSymbolKind.Value, "chord_length",
            "How long the chord lasts, in beats.",
            "Only inside 'on source_chord' or 'on harmonic_chord'."),
        new("has_harmony", ScriptSymbolKind.Value, "has_harmony",
            "True when the chord progression has a chord at the current spot."),
        new("key", ScriptSymbolKind.Value, "key",
            "The song's key as text, e.g. \"C Major\"."),
        new("whole", ScriptSymbolKind.Value, "whole", "A whole note's length: 4 beats."),
        new("half", ScriptSymbolKind.Value, "half", "A half note's length: 2 beats."),
        new("quarter", ScriptSymbolKind.Value, "quarter", "A quarter note's length: 1 beat."),
        new("eighth", ScriptSymbolKind.Value, "eighth", "An eighth note's length: half a beat."),
        new("sixteenth", ScriptSymbolKind.Value, "sixteenth", "A sixteenth note's length: a quarter of a beat."),
    ];
}
