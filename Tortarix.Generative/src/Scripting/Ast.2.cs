using System.Collections.Generic;

namespace Tortarix.Generative.Scripting;

/// <summary>The three <c>when</c> handlers the script may define.</summary>
internal enum HandlerKind
{
    /// <summary>
    /// Fires on the downbeat trigger; Handler.Kind selects which rhythmic event runs the block.
    /// </summary>
    Downbeat,

    /// <summary>
    /// Fires on each pulse, so its body may run more often than the Downbeat handler's.
    /// </summary>
    Pulse,

    /// <summary>
    /// Spelled as in the script source; keep the member name matching the keyword the parser
    /// accepts.
    /// </summary>
    Elem,
}

/// <summary>Script statement node (immutable record hierarchy).</summary>
internal abstract record Stmt(int Line);

/// <summary><c>set name = expr</c> — bind a new variable.</summary>
internal sealed record VarDecl(string Name, Expr Value, int Line) : Stmt(Line);

/// <summary><c>if pred [then ...] [else ...] end</c>.</summary>
internal sealed record IfStmt(Expr Condition, IReadOnlyList<Stmt> Then, IReadOnlyList<Stmt> Else, int Line) : Stmt(Line);

/// <summary><c>repeat expr [, name] ... end</c>.</summary>
internal sealed record RepeatStmt(Expr Count, string? IndexVar, IReadOnlyList<Stmt> Body, int Line) : Stmt(Line);

/// <summary>An expression evaluated as a statement.</summary>
internal sealed record ExprStmt(Expr Expression, int Line) : Stmt(Line);

/// <summary>A <c>when</c> handler: one statement block keyed by its trigger.</summary>
internal sealed record Handler(HandlerKind Kind, IReadOnlyList<Stmt> Body, int Line);

/// <summary>The whole script: zero or more <c>when</c> handlers.</summary>
internal sealed record ScriptNode(IReadOnlyList<Handler> Handlers);
