namespace Tortarix.Generative.Scripting;

// ============================================================================
//  SCRIPT SCOPE MODEL
//
//  The single-scope view edited exactly one `on ... end` scope at a time; a
//  Script generator with init, bar, and beat meant drilling in and out. This
//  model makes every handler visible and editable at once.
//
//  The constraint that shapes it: no language change. The canonical script
//  stays plain text, so the routing wire, schema migration, legacy property
//  upgrade, templates, and .tortarix files are all untouched. The file holds
//  a single `script:` string and handlers are just `on …` lines inside it.
//
//  So the Scopes UI works like this:
//    SET():  canonical text -> Parse() -> editable sections
//            -> each section shows Header + its body, NOT the `on`/`end` lines
//    SAVE(): sections -> Assemble() -> canonical text
//            -> the `on`/`end` lines are regenerated from each section's Header
//
//  Parsing is purely structural — it only looks at block openers and
//  terminators, so it cannot be tripped up by expressions the full grammar
//  supports. A header line with no matching `end` (a half-typed scope) keeps
//  everything after it as its body rather than losing it; see
//  ScriptScopeModel.Parse.
//
//  Line mapping: every diagnostic the parser/analyzer/runner produces carries a
//  line number into the assembled canonical script. The UI shows scoped text,
//  so errors must be remapped before MESSAGE lights the red underline — see
//  MapAssembledLine / AssembledLineOf and GenScriptEditor.ApplyRuntimeHighlight.
// ============================================================================

/// <summary>One scoped section of a Script generator: its header, and its body with the `on`/`end` lines stripped.</summary>
public sealed record ScriptScope(string Header, string Body);

/// <summary>A 1-based line position within the editor's scoped text: the scope it falls in, and the line within that scope's body.</summary>
public sealed record ScopeLine(int ScopeIndex, int LocalLine);

/// <summary>The editable scoped view of a Script generator's text. See the file header for the model.</summary>
public sealed class ScriptScopeModel
{
    readonly List<ScriptScope> _scopes;

    ScriptScopeModel(List<ScriptScope> scopes, string rawFallback)
    {
        _scopes = scopes;
        RawFallback = rawFallback;
    }

    public IReadOnlyList<ScriptScope> Scopes => _scopes;

    /// <summary>True when there is at least one scope — handlers are scoped and their inner lines hidden.</summary>
    public bool HasScopes => _scopes.Count > 0;

    /// <summary>The original text, returned untouched when there are no scopes. Nothing is bounced into Scopes view to discover there are none.</summary>
    public string RawFallback { get; }

    /// <summary>
    /// Text between scopes is kept: lines after one scope's "end" and before the next "on" go at
    /// the front of the next scope's body. For example, "x\non init\ny\nend" gives the body "x\ny".
    /// Lines before the first "on" join the first scope in the same way.
    /// </summary>
    public static ScriptScopeModel Parse(string source)
    {
        string[] lines = Split(source);

        var scopes = new List<ScriptScope>();
        int start = 0;
        int scannedTo = 0;

        while (start < lines.Length)
        {
            if (FirstWord(lines[start]) != "on") { start++; continue; }

            // FindScopeEnd returns lines.Length when there is no matching "end". The body then
            // runs to the last line and start goes past the end, so the tail block below is
            // skipped.
            int end = FindScopeEnd(lines, start);
            string headerPart = TrimBlankEdges(lines, scannedTo, start - 1);
            string body = TrimBlankEdges(lines, start + 1, end - 1);
            string between = JoinLines(headerPart, body);
            // The header is rebuilt from the first two words, so a trailing comment or extra words
            // on an "on" line are lost when the text is assembled again.
            scopes.Add(new ScriptScope(NormalizeHeader(lines[start]), between));

            start = end + 1;
            scannedTo = start;
        }

        // With no "on" line the input is kept verbatim. Assemble then returns it byte for byte.
        if (scopes.Count == 0) { return new ScriptScopeModel(scopes, source); }

        // Text after the last "end" has no next scope to join, so it is appended to the last
        // scope's body.
        if (scannedTo < lines.Length)
        {
            string tail = TrimBlankEdges(lines, scannedTo, lines.Length - 1);
            if (tail.Length > 0)
            {
                ScriptScope last = scopes[^1];
                string combined = last.Body.Length > 0 ? last.Body + "\n" + tail : tail;
                scopes[^1] = last with { Body = combined };
            }
        }

        return new ScriptScopeModel(scopes, source);
    }

    /// <summary>The canonical text the scopes amount to. With no scopes this is exactly what was parsed, byte for byte.</summary>
    public string Assemble()
    {
        if (!HasScopes) { return RawFallback; }
        // Scopes are separated by one blank line. ScopeStartLines relies on this exact layout, so
        // the two must change together.
        return string.Join("\n\n", _scopes.Select(AssembleScope));
    }

    public bool Contains(string header) => _scopes.Any(s => s.Header == header);

    /// <summary>
    /// Headers are matched exactly, and only the first match is used. Parse can produce duplicate
    /// headers, and a later duplicate cannot be reached through these members.
    /// </summary>
    public string? GetBody(string header) => _scopes.FirstOrDefault(s => s.Header == header)?.Body;

    public void SetBody(string header, string body)
    {
        int i = _scopes.FindIndex(s => s.Header == header);
        if (i >= 0) { _scopes[i] = _scopes[i] with { Body = body }; }
    }

    public void AddScope(string header, string body)
    {
        // An existing header is left as it is, and the new body is not applied.
        // With no scopes yet, the plain text goes at the front of the new scope's body, as Parse does.
        if (!Contains(header))
        {
            string[] raw = HasScopes ? Array.Empty<string>() : Split(RawFallback);
            _scopes.Add(new ScriptScope(header, JoinLines(TrimBlankEdges(raw, 0, raw.Length - 1), body)));
        }
    }

    /// <summary>
    /// Local line 0 is the header and bodyLines + 1 is "end". Both are clamped into the body, so an
    /// error reported on an "on" or "end" line underlines the nearest body line. The blank
    /// separator line clamps to the last body line.
    /// </summary>
    public ScopeLine MapAssembledLine(int assembledLine)
    {
        int[] starts = ScopeStartLines();
        for (int i = _scopes.Count - 1; i >= 0; i--)
        {
            if (assembledLine >= starts[i])
            {
                int bodyLines = BodyLineCount(_scopes[i].Body);
                int local = assembledLine - starts[i];
                int clamped = bodyLines == 0 ? 1 : Math.Clamp(local, 1, bodyLines);
                return new ScopeLine(i, clamped);
            }
        }
        // This is reached only for lines before the first scope start, meaning 0 or less. The line
        // is passed through unchanged against scope 0.
        return new ScopeLine(0, assembledLine);
    }

    public int AssembledLineOf(int scopeIndex, int bodyLine)
    {
        // An index outside the scopes returns the body line unchanged, treating it as already an
        // assembled line.
        if (scopeIndex < 0 || scopeIndex >= _scopes.Count) { return bodyLine; }
        return ScopeStartLines()[scopeIndex] + bodyLine;
    }

    // ---- internals ----------------------------------------------------------

    /// <summary>Two blocks of lines, one after the other; an empty block adds no line.</summary>
    static string JoinLines(string first, string second) =>
        first.Length > 0 && second.Length > 0 ? first + "\n" + second : first + second;

    static string AssembleScope(ScriptScope scope) => scope.Body.Length > 0
        ? scope.Header + "\n" + scope.Body + "\nend"
        : scope.Header + "\nend";

    /// <summary>
    /// Each scope occupies its header, its body lines, "end", and then a blank separator line.
    /// Example: a 3-line body starts at line 1, so the next header is at 1 + 5 + 1 = 7. An empty
    /// body takes 2 + 1 lines, putting the next header at 4.
    /// </summary>
    int[] ScopeStartLines()
    {
        var starts = new int[_scopes.Count];
        int line = 1;
        for (int i = 0; i < _scopes.Count; i++)
        {
            starts[i] = line;
            int bodyLines = BodyLineCount(_scopes[i].Body);
            int scopeLines = bodyLines == 0 ? 2 : 2 + bodyLines;
            line += scopeLines + 1;
        }
        return starts;
    }

    /// <summary>
    /// An empty body counts as 0 lines, matching AssembleScope, which writes no body line for it.
    /// </summary>
    static int BodyLineCount(string body) => body.Length == 0 ? 0 : body.Split('\n').Length;

    /// <summary>
    /// CRLF and a lone CR both become '\n' here, so a lone CR starts a new line in this model.
    /// </summary>
    static string[] Split(string source) => source.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

    static string FirstWord(string line)
    {
        string t = line.TrimStart();
        // Comment lines and blank lines return an empty word, so a commented-out "on" or "end"
        // never affects scope nesting.
        if (t.Length == 0 || t[0] == '#') { return ""; }
        int i = 0;
        while (i < t.Length && !char.IsWhiteSpace(t[i])) { i++; }
        return t.Substring(0, i);
    }

    static readonly string[] BlockOpeners = { "on", "if", "repeat" };

    /// <summary>
    /// "if" and "repeat" share "end" with "on", so each opener raises the depth and each "end"
    /// lowers it. A nested "on" is counted as an opener as well.
    /// </summary>
    static int FindScopeEnd(string[] lines, int onLine)
    {
        int depth = 1;
        for (int i = onLine + 1; i < lines.Length; i++)
        {
            string word = FirstWord(lines[i]);
            if (BlockOpeners.Contains(word)) { depth++; }
            else if (word == "end") { depth--; if (depth == 0) { return i; } }
        }
        return lines.Length;
    }

    /// <summary>Header is everything up to and including the scope name: "on init", "on source_note", "on harmonic_chord".</summary>
    static string NormalizeHeader(string onLine)
    {
        string t = onLine.Trim();
        int hash = t.IndexOf('#');
        if (hash >= 0) { t = t[..hash].Trim(); }
        string[] words = t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Length >= 2 ? words[0] + " " + words[1] : t;
    }

    static string TrimBlankEdges(string[] lines, int start, int end)
    {
        while (start <= end && lines[start].Trim().Length == 0) { start++; }
        while (end >= start && lines[end].Trim().Length == 0) { end--; }
        // An empty string means the range held only blank lines, or no lines at all when start is
        // greater than end.
        return end < start ? "" : string.Join("\n", lines[start..(end + 1)]);
    }
}
