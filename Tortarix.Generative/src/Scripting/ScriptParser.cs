/*
 * Lexing and parsing here turn Script generator source into a list of handlers whose statements
 * and expressions are immutable records, each stamped with the 1-based source line it came from.
 * The lexer walks the text once and emits tokens, ending the stream with a Newline (if any tokens
 * exist) and then Eof. The parser holds a cursor into that list and walks it by recursive descent,
 * one grammar rule per method. Keywords such as on, end, if and var are ordinary identifiers
 * matched by text, and Newline tokens are the only statement terminators. Any malformed input
 * stops the whole parse with a ScriptException at its first error.
 */
using System.Globalization;

namespace Tortarix.Generative.Scripting;

// ============================================================================
//  SCRIPT PARSER
//
//  The Script generator is a small re-creation of the HyperCard/LiveCode
//  programming model: an event-driven language where message scripts fire as
//  the engine runs. See ScriptGenerator.cs for the design rationale and the
//  language reference.
//
//  Structured as hand-written recursive descent, one pass, no dependencies:
//  Lexer -> Parser -> immutable AST (defined at the bottom of this file).
//  Errors surface as ScriptException carrying a line number, which the runner
//  turns into a CompilationError so the UI can red-underline the right line.
// ============================================================================

internal enum TokenType { Identifier, Number, String, Operator, Newline, Eof }

/// <summary>
/// Number is only meaningful for Number tokens and stays 0 otherwise; for String tokens Text holds
/// the contents without the quotes.
/// </summary>
internal readonly record struct Token(TokenType Type, string Text, int Line, double Number = 0);

// ----------------------------------------------------------------------------
//  Lexer
// ----------------------------------------------------------------------------

internal sealed class Lexer
{
    // Two-character operators must be matched before their one-character
    // prefixes ('==' before '=' etc.).
    static readonly string[] TwoCharOps = { "==", "!=", "<=", ">=" };

    /// <summary>
    /// _pos indexes the next unread character; _line is 1-based and advances only on '\n'.
    /// </summary>
    readonly string _src;
    int _pos;
    int _line = 1;

    Lexer(string src) => _src = src;

    /// <summary>
    /// Each call builds a fresh lexer, so no position or line state carries over between scripts.
    /// </summary>
    public static List<Token> Tokenize(string source) => new Lexer(source).Run();

    List<Token> Run()
    {
        var tokens = new List<Token>();

        while (_pos < _src.Length)
        {
            char c = _src[_pos];

            if (c == '\n')
            {
                // The Newline is emitted before _line increments, so it carries the number of the
                // line it ends.
                EmitNewline(tokens, _line);
                _pos++;
                _line++;
                continue;
            }
            // Skipping '\r' means a CRLF ending yields one Newline, while a lone '\r' is treated
            // as whitespace and does not start a new line.
            if (c == '\r' || c == ' ' || c == '\t') { _pos++; continue; }

            // '#' starts a comment that runs to the end of the line. Nothing
            // after it is tokenised, so comments can hold any text.
            if (c == '#')
            {
                // The loop stops on the '\n' without consuming it, so the newline branch above
                // still emits a Newline and counts the line.
                while (_pos < _src.Length && _src[_pos] != '\n') { _pos++; }
                continue;
            }

            if (c == '"') { tokens.Add(ReadString()); continue; }

            // A leading '.' starts a number only when a digit follows, so ".5" is a number while a
            // bare '.' falls through to ReadOperator and is rejected.
            if (char.IsDigit(c) || (c == '.' && _pos + 1 < _src.Length && char.IsDigit(_src[_pos + 1])))
            {
                tokens.Add(ReadNumber());
                continue;
            }

            if (char.IsLetter(c) || c == '_') { tokens.Add(ReadIdentifier()); continue; }

            tokens.Add(ReadOperator());
        }

        // Terminate the final line even if the script has no trailing newline,
        // then close the stream with an explicit Eof marker.
        EmitNewline(tokens, _line);
        // Eof carries the last line number so errors at end of input still point at a real line.
        tokens.Add(new Token(TokenType.Eof, "", _line));
        return tokens;
    }

    // Blank lines collapse to a single Newline token so the parser never has
    // to deal with runs of empty statements.
    static void EmitNewline(List<Token> tokens, int line)
    {
        // The Count check also means blank or comment-only lines at the top produce no Newline,
        // and an empty script yields only Eof.
        if (tokens.Count > 0 && tokens[^1].Type != TokenType.Newline)
        {
            tokens.Add(new Token(TokenType.Newline, "\n", line));
        }
    }

    Token ReadString()
    {
        // The line is captured before scanning so an error reports the line of the opening quote.
        int line = _line;
        _pos++; // opening quote
        var sb = new System.Text.StringBuilder();
        // There are no escape sequences, so a string can never contain '"' or span lines.
        while (_pos < _src.Length && _src[_pos] != '"')
        {
            if (_src[_pos] == '\n') { throw new ScriptException("unterminated string", line); }
            sb.Append(_src[_pos]);
            _pos++;
        }
        if (_pos >= _src.Length) { throw new ScriptException("unterminated string", line); }
        _pos++; // closing quote
        return new Token(TokenType.String, sb.ToString(), line);
    }

    Token ReadNumber()
    {
        int line = _line;
        int start = _pos;
        // Digits and dots are taken greedily, so "1.2.3" becomes one chunk that fails to parse and
        // reports "invalid number '1.2.3'"; letters are not consumed, so "1e5" lexes as Number "1"
        // then Identifier "e5".
        while (_pos < _src.Length && (char.IsDigit(_src[_pos]) || _src[_pos] == '.')) { _pos++; }
        string text = _src[start.._pos];
        // InvariantCulture makes '.' the decimal separator whatever the machine's locale.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            throw new ScriptException($"invalid number '{text}'", line);
        }
        return new Token(TokenType.Number, text, line, value);
    }

    Token ReadIdentifier()
    {
        int line = _line;
        int start = _pos;
        while (_pos < _src.Length && (char.IsLetterOrDigit(_src[_pos]) || _src[_pos] == '_')) { _pos++; }
        return new Token(TokenType.Identifier, _src[start.._pos], line);
    }

    Token ReadOperator()
    {
        int line = _line;
        // The guard keeps Substring(_pos, 2) inside the source when the operator is the last
        // character.
        if (_pos + 1 < _src.Length)
        {
            string two = _src.Substring(_pos, 2);
            foreach (string op in TwoCharOps)
            {
                if (two == op) { _pos += 2; return new Token(TokenType.Operator, two, line); }
            }
        }

        char c = _src[_pos];
        // '!' is absent here, so it is accepted only as part of "!="; on its own it throws
        // "unexpected character '!'".
        const string singles = "+-*/()<>=,";
        if (singles.IndexOf(c) < 0) { throw new ScriptException($"unexpected character '{c}'", line); }
        _pos++;
        return new Token(TokenType.Operator, c.ToString(), line);
    }
}

// ----------------------------------------------------------------------------
//  Parser
// ----------------------------------------------------------------------------

internal sealed class Parser
{
    /// <summary>
    /// Every advance in the parser is preceded by a check of the current token, and the list ends
    /// with Eof, so the cursor does not step past the end.
    /// </summary>
    readonly List<Token> _tokens;
    int _pos;

    Parser(List<Token> tokens) => _tokens = tokens;

    /// <summary>
    /// Lexer errors propagate straight out of Parse as ScriptException before any parsing starts.
    /// </summary>
    public static ScriptNode Parse(string source) => new Parser(Lexer.Tokenize(source)).ParseScript();

    // ----- Script / handler structure ----------------------------------------

    ScriptNode ParseScript()
    {
        var handlers = new List<Handler>();
        // An empty or comment-only script produces a ScriptNode with zero handlers rather than an
        // error.
        SkipNewlines();
        while (!Check(TokenType.Eof))
        {
            handlers.Add(ParseHandler());
            SkipNewlines();
        }
        return new ScriptNode(handlers);
    }

    Handler ParseHandler()
    {
        // The 'on' token is saved before it is consumed so Handler.Line points at the header
        // keyword.
        Token on = Current;
        ExpectKeyword("on");
        Token name = Expect(TokenType.Identifier, "a handler name (init, bar, beat, source_note)");

        // Repeated handlers of the same kind are not rejected; each becomes its own Handler entry
        // in source order.
        HandlerKind kind = name.Text switch
        {
            "init" => HandlerKind.Init,
            "bar" => HandlerKind.Bar,
            "beat" => HandlerKind.Beat,
            "source_note" => HandlerKind.SourceNote,
            "source_chord" => HandlerKind.SourceChord,
            "harmonic_chord" => HandlerKind.HarmonicChord,
            _ => throw new ScriptException(
                $"unknown handler 'on {name.Text}' — use init, bar, beat, source_note, source_chord, or harmonic_chord", name.Line),
        };

        // The header must end right after the name, so "on bar x" fails with "expected end of line
        // but found 'x'".
        ExpectNewline();
        var body = ParseBlock();
        ExpectKeyword("end");
        ExpectNewline();
        return new Handler(kind, body, on.Line);
    }

    // A block is a sequence of statements terminated by one of the keywords in
    // StopsBlock (else/end) or by end of input. Stopping without consuming the
    // terminator lets the enclosing statement parser validate it.
    List<Stmt> ParseBlock()
    {
        var statements = new List<Stmt>();
        SkipNewlines();
        // Stopping at else means a stray else directly inside a handler body reaches
        // ExpectKeyword("end") in ParseHandler and fails with "expected 'end'".
        while (!Check(TokenType.Eof) && !IsKeyword("end") && !IsKeyword("else"))
        {
            statements.Add(ParseStatement());
            SkipNewlines();
        }
        return statements;
    }

    Stmt ParseStatement()
    {
        if (IsKeyword("var")) { return ParseVarDecl(); }
        if (IsKeyword("if")) { return ParseIf(); }
        if (IsKeyword("repeat")) { return ParseRepeat(); }

        // Otherwise it must be a call statement: an expression statement.
        Expr expr = ParseExpression();
        ExpectNewline();
        return new ExprStmt(expr, expr.Line);
    }

    Stmt ParseVarDecl()
    {
        int line = Current.Line;
        ExpectKeyword("var");
        string name = Expect(TokenType.Identifier, "a variable name").Text;
        // A single '=' is only meaningful here; in expressions equality is '==', so "var x == 1"
        // fails with "expected '='".
        ExpectOperator("=");
        Expr value = ParseExpression();
        ExpectNewline();
        return new VarDecl(name, value, line);
    }

    Stmt ParseIf()
    {
        int line = Current.Line;
        ExpectKeyword("if");
        // There is no then keyword; the condition is followed directly by the end of the line.
        Expr condition = ParseExpression();
        ExpectNewline();
        var then = ParseBlock();

        var otherwise = new List<Stmt>();
        if (IsKeyword("else"))
        {
            Advance();
            // Because else must end its line, "else if c" fails here with "expected end of line
            // but found 'if'"; nested conditions need their own if line and end.
            ExpectNewline();
            otherwise = ParseBlock();
        }

        ExpectKeyword("end");
        ExpectNewline();
        return new IfStmt(condition, then, otherwise, line);
    }

    Stmt ParseRepeat()
    {
        int line = Current.Line;
        ExpectKeyword("repeat");
        // The count is any expression; nothing here checks that it is numeric.
        Expr count = ParseExpression();

        string? index = null;
        // "as" is recognised only right after the count expression; without it the RepeatStmt has
        // a null IndexVar.
        if (IsKeyword("as"))
        {
            Advance();
            index = Expect(TokenType.Identifier, "a name for the repeat index (e.g. 'i')").Text;
        }

        ExpectNewline();
        var body = ParseBlock();
        ExpectKeyword("end");
        ExpectNewline();
        return new RepeatStmt(count, index, body, line);
    }

    // ----- Expressions: standard precedence ladder, lowest first -------------

    Expr ParseExpression() => ParseOr();

    /// <summary>
    /// Each level loops rather than recursing, so operators are left-associative: "a - b - c"
    /// becomes Binary("-", Binary("-", a, b), c).
    /// </summary>
    Expr ParseOr()
    {
        Expr left = ParseAnd();
        while (IsKeyword("or"))
        {
            // Logical operators take their line from the keyword token, while the arithmetic and
            // comparison levels below use the left operand's line.
            int line = Current.Line;
            Advance();
            left = new Binary("or", left, ParseAnd(), line);
        }
        return left;
    }

    Expr ParseAnd()
    {
        Expr left = ParseEquality();
        while (IsKeyword("and"))
        {
            int line = Current.Line;
            Advance();
            left = new Binary("and", left, ParseEquality(), line);
        }
        return left;
    }

    Expr ParseEquality()
    {
        Expr left = ParseComparison();
        // Equality sits below comparison, so "a < b == c < d" groups as (a < b) == (c < d).
        while (CheckOperator("==") || CheckOperator("!="))
        {
            string op = Advance().Text;
            left = new Binary(op, left, ParseComparison(), left.Line);
        }
        return left;
    }

    Expr ParseComparison()
    {
        Expr left = ParseAdditive();
        while (CheckOperator("<") || CheckOperator("<=") || CheckOperator(">") || CheckOperator(">="))
        {
            string op = Advance().Text;
            left = new Binary(op, left, ParseAdditive(), left.Line);
        }
        return left;
    }

    Expr ParseAdditive()
    {
        Expr left = ParseMultiplicative();
        while (CheckOperator("+") || CheckOperator("-"))
        {
            string op = Advance().Text;
            // Multiplicative binds tighter, so "1 + 2 * 3" parses as 1 + (2 * 3).
            left = new Binary(op, left, ParseMultiplicative(), left.Line);
        }
        return left;
    }

    Expr ParseMultiplicative()
    {
        Expr left = ParseUnary();
        while (CheckOperator("*") || CheckOperator("/"))
        {
            string op = Advance().Text;
            left = new Binary(op, left, ParseUnary(), left.Line);
        }
        return left;
    }

    /// <summary>
    /// Unary operators sit below every binary level, so "not a == b" parses as (not a) == b and "-2
    /// * 3" as (-2) * 3.
    /// </summary>
    Expr ParseUnary()
    {
        if (CheckOperator("-"))
        {
            int line = Advance().Line;
            // Negative literals are not folded: "-5" yields Unary("-", NumberLit 5).
            return new Unary("-", ParseUnary(), line);
        }
        if (IsKeyword("not"))
        {
            int line = Advance().Line;
            return new Unary("not", ParseUnary(), line);
        }
        return ParsePrimary();
    }

    Expr ParsePrimary()
    {
        Token tok = Current;

        if (tok.Type == TokenType.Number)
        {
            Advance();
            return new NumberLit(tok.Number, tok.Line);
        }
        if (tok.Type == TokenType.String)
        {
            Advance();
            return new StringLit(tok.Text, tok.Line);
        }
        if (CheckOperator("("))
        {
            Advance();
            Expr inner = ParseExpression();
            ExpectOperator(")");
            // Parentheses add no node; the inner expression is returned as is, keeping its own
            // line.
            return inner;
        }
        if (tok.Type == TokenType.Identifier)
        {
            Advance();
            if (tok.Text == "true") { return new BoolLit(true, tok.Line); }
            if (tok.Text == "false") { return new BoolLit(false, tok.Line); }
            // The lexer drops spaces, so "f (1)" is a call just as "f(1)" is.
            if (CheckOperator("(")) { return ParseCallArgs(tok); }
            return new VarRef(tok.Text, tok.Line);
        }

        // For example, a line starting with ")" fails with "unexpected ')'".
        throw new ScriptException($"unexpected '{Describe(tok)}'", tok.Line);
    }

    Expr ParseCallArgs(Token name)
    {
        ExpectOperator("(");
        var args = new List<Expr>();
        // "f()" yields zero arguments, while a trailing comma as in "f(1,)" fails because
        // ParseExpression meets ')' and throws "unexpected ')'".
        if (!CheckOperator(")"))
        {
            args.Add(ParseExpression());
            while (CheckOperator(","))
            {
                Advance();
                args.Add(ParseExpression());
            }
        }
        ExpectOperator(")");
        return new Call(name.Text, args, name.Line);
    }

    // ----- Token cursor helpers ----------------------------------------------

    Token Current => _tokens[_pos];

    /// <summary>
    /// Returns the token that was current, then moves the cursor one step.
    /// </summary>
    Token Advance() => _tokens[_pos++];

    bool Check(TokenType type) => Current.Type == type;

    bool CheckOperator(string op) => Current.Type == TokenType.Operator && Current.Text == op;

    bool IsKeyword(string word) => Current.Type == TokenType.Identifier && Current.Text == word;

    void SkipNewlines()
    {
        while (Check(TokenType.Newline)) { Advance(); }
    }

    /// <summary>
    /// The consumed token is returned so callers can read its Text and Line.
    /// </summary>
    Token Expect(TokenType type, string what)
    {
        if (!Check(type)) { throw new ScriptException($"expected {what}", Current.Line); }
        return Advance();
    }

    void ExpectOperator(string op)
    {
        if (!CheckOperator(op)) { throw new ScriptException($"expected '{op}'", Current.Line); }
        Advance();
    }

    void ExpectKeyword(string word)
    {
        if (!IsKeyword(word)) { throw new ScriptException($"expected '{word}'", Current.Line); }
        Advance();
    }

    // A statement must end at a line boundary. Accept the terminating Newline
    // or a bare end-of-input.
    void ExpectNewline()
    {
        if (!Check(TokenType.Newline) && !Check(TokenType.Eof))
        {
            throw new ScriptException($"expected end of line but found '{Describe(Current)}'", Current.Line);
        }
        // Only a Newline is consumed; an Eof stays current so the enclosing loops see it and stop.
        if (Check(TokenType.Newline)) { Advance(); }
    }

    /// <summary>
    /// Newline and Eof have Text "\n" and "", so they are given readable words for error messages.
    /// </summary>
    static string Describe(Token tok) => tok.Type switch { TokenType.Eof => "end of script", TokenType.Newline => "end of line", _ => tok.Text };
}

// ----------------------------------------------------------------------------
//  Errors
// ----------------------------------------------------------------------------

/// <summary>A line-numbered error raised while lexing, parsing, or running a Script generator.</summary>
public sealed class ScriptException : Exception
{
    public ScriptException(string message, int line)
        : base(Format(message, line))
    {
        Line = line;
    }

    public int Line { get; }

    static string Format(string message, int line) => line <= 0 ? message : $"Line {line}: {message}";
}

// ----------------------------------------------------------------------------
//  AST
// ----------------------------------------------------------------------------

internal enum HandlerKind { Init, Bar, Beat, SourceNote, SourceChord, HarmonicChord }

internal sealed record ScriptNode(IReadOnlyList<Handler> Handlers);

internal sealed record Handler(HandlerKind Kind, IReadOnlyList<Stmt> Body, int Line);

internal abstract record Stmt(int Line);

internal sealed record VarDecl(string Name, Expr Value, int Line) : Stmt(Line);
/// <summary>
/// Else is an empty list, not null, when the if has no else branch.
/// </summary>
internal sealed record IfStmt(Expr Condition, IReadOnlyList<Stmt> Then, IReadOnlyList<Stmt> Else, int Line) : Stmt(Line);
/// <summary>
/// IndexVar is null when the repeat has no "as name" clause.
/// </summary>
internal sealed record RepeatStmt(Expr Count, string? IndexVar, IReadOnlyList<Stmt> Body, int Line) : Stmt(Line);
internal sealed record ExprStmt(Expr Expression, int Line) : Stmt(Line);

internal abstract record Expr(int Line);

internal sealed record NumberLit(double Value, int Line) : Expr(Line);
internal sealed record StringLit(string Value, int Line) : Expr(Line);
internal sealed record BoolLit(bool Value, int Line) : Expr(Line);
internal sealed record VarRef(string Name, int Line) : Expr(Line);
/// <summary>
/// Op is either "-" or the keyword "not".
/// </summary>
internal sealed record Unary(string Op, Expr Operand, int Line) : Expr(Line);
/// <summary>
/// Op holds the operator text as lexed, or the keyword "and" or "or".
/// </summary>
internal sealed record Binary(string Op, Expr Left, Expr Right, int Line) : Expr(Line);
internal sealed record Call(string Name, IReadOnlyList<Expr> Args, int Line) : Expr(Line);
