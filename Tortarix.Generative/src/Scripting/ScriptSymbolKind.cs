namespace Tortarix.Generative.Scripting;

/// <summary>
/// The kind of name an arrangement script statement uses.
/// </summary>
public enum ScriptSymbolKind
{
    /// <summary>
    /// Members have no explicit values, so reordering them changes stored integers.
    /// </summary>
    Keyword,
    Handler,
    Function,
    Value,
}
