namespace Formatting;

/// <summary>
/// Stands in for the missing table of hidden strings: each member returns its own key, which is
/// used as the text.
/// </summary>
internal static class StringTable
{
    internal static string DecodedString367() => nameof(DecodedString367);
    internal static string DecodedString368() => nameof(DecodedString368);
    internal static string DecodedString369() => nameof(DecodedString369);
}
