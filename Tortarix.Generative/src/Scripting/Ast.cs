namespace Tortarix.Generative.Scripting;

/// <summary>
/// Script expression AST: number, string, bool, variable reference, unary and binary ops, each with a source line.
/// </summary>
internal abstract record Expr(int Line);

/// <summary>
/// Line records the source line of the expression, and is carried by every node so evaluation
/// errors can point back to the script.
/// </summary>
internal sealed record NumberLit(double Value, int Line) : Expr(Line);

internal sealed record StringLit(string Value, int Line) : Expr(Line);

internal sealed record BoolLit(bool Value, int Line) : Expr(Line);

internal sealed record VarRef(string Name, int Line) : Expr(Line);

internal sealed record Unary(string Op, Expr Operand, int Line) : Expr(Line);

internal sealed record Binary(string Op, Expr Left, Expr Right, int Line) : Expr(Line);
