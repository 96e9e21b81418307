namespace Tortarix.Generative.Scripting;

/// <summary>
/// The body a newly-inserted handler opens with — the symbols it can use, plus a line to
/// build on — paired with <see cref="ScriptVocabulary"/> so the two stay in step.
///
/// Each handler starts from its <i>smallest</i> working shape, a single emit, rather than
/// a grab-bag of effects. One hit is something the user can see and hear, live, and then
/// grow. Each handler keeps one line showing its key output as a complete, audible call;
/// the rest is named in comments, so what is there to learn is on the page without a
/// second panel.
/// </summary>
public static class ScriptStarters
{
    /// <summary>
    /// Values lists the preset names shown in the header comment and the doc; each must match a
    /// ScriptSymbol name exactly, because a name Find cannot resolve is silently dropped.
    /// </summary>
    private sealed record HandlerStarter(string[] Values, string ExampleBody);

    /// <summary>
    /// Keys are whole handler headers as written in a script, so they must equal the handler names
    /// in ScriptVocabulary for Body and HandlerDoc to pair them up.
    /// </summary>
    private static readonly Dictionary<string, HandlerStarter> Starters = new()
    {
        ["on init"] = new([], "    var lift = 12"),

        ["on bar"] = new(["bar_index", "bar_count"],
            "    emit_note(60, 1)"),

        // One hit per beat is the most legible pattern there is; density, octave jumps and
        // muting are deliberately left out of the starter. emit_note beats count from the bar
        // start here, so the hit goes on the beat's place in its bar.
        ["on beat"] = new(["beat_index", "bar_count"],
            "    emit_note(60, position_in_bar * 4 + 1)"),

        // A reaction to the source lands on the source's onsets, so this one reshapes it:
        // an octave up, at half the velocity.
        ["on source_note"] = new(["source_pitch", "source_beat", "source_length", "source_velocity"],
            "    emit_note(source_pitch + 12, source_beat, source_length, source_velocity * 0.5)"),
        ["on source_chord"] = new(["chord_root", "chord_beat", "chord_length", "chord_quality"],
            "    emit_note(chord_root, chord_beat, chord_length)"),
        ["on harmonic_chord"] = new(["chord_root", "chord_beat", "chord_length", "chord_quality"],
            "    emit_note(chord_tone(3), chord_beat, chord_length)"),
    };

    /// <summary>
    /// The body for a fresh <c>{header} … end</c> block, or empty when the editor has nothing
    /// to say — in which case it writes nothing rather than inventing starter code.
    /// </summary>
    public static string Body(string header)
    {
        var body = new System.Text.StringBuilder();

        // A header missing from the vocabulary just gets no summary line; the starter, if any,
        // still follows.
        var handler = ScriptVocabulary.Find(header);
        if (handler is not null)
            body.Append("# ").Append(handler.Summary).Append('\n');

        if (Starters.TryGetValue(header, out var starter))
        {
            // Preset values are listed in the order given, one comment line each, ahead of the
            // example line.
            foreach (var value in starter.Values)
            {
                var symbol = ScriptVocabulary.Find(value);
                if (symbol is not null)
                    body.Append("#   ").Append(symbol.Name).Append(" — ").Append(symbol.Summary).Append('\n');
            }

            // ExampleBody carries its own indentation and no trailing newline, so it ends the body
            // as is.
            body.Append(starter.ExampleBody);
        }

        // Trimming trailing newlines leaves an empty string when neither a summary nor a starter
        // was found, which Skeleton relies on.
        return body.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// A handler's whole block — <c>header … end</c> around its starter body — for the
    /// editor's quick buttons. With no body, the block is just the header and its end.
    /// </summary>
    public static string Skeleton(string header)
    {
        var body = Body(header);

        // An empty body would otherwise leave a blank line between the header and end.
        return body.Length == 0
            ? header + "\nend"
            : header + "\n" + body + "\nend";
    }

    /// <summary>
    /// A handler's signature and summary, plus what the body will be able to use, so the
    /// description already says what the handler is good for.
    /// </summary>
    public static string HandlerDoc(string header)
    {
        var doc = new System.Text.StringBuilder();

        // The signature and summary come first with no leading newline; each value line below is
        // prefixed with one, so an unknown handler with values starts with a newline.
        var handler = ScriptVocabulary.Find(header);
        if (handler is not null)
            doc.Append(handler.Signature).Append(" — ").Append(handler.Summary);

        if (Starters.TryGetValue(header, out var starter))
        {
            foreach (var value in starter.Values)
            {
                var symbol = ScriptVocabulary.Find(value);
                if (symbol is not null)
                    doc.Append('\n').Append(symbol.Name).Append(" — ").Append(symbol.Summary);
            }
        }

        return doc.ToString();
    }
}
