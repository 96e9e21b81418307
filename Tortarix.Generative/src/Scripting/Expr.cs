using System.Collections.Generic;

namespace Tortarix.Generative.Scripting;

/// <summary>Script expression node (immutable record hierarchy).</summary>
internal abstract record Expr(int Line);

/// <summary><c>name(args)</c> — a read, a write (when legal), or a predicate.</summary>
internal sealed record Call(string Name, IReadOnlyList<Expr> Args, int Line) : Expr(Line);
