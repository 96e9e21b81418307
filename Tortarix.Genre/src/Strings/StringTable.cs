namespace Strings;

/// <summary>
/// Stands in for the missing table of hidden strings: each member returns its own key, which is
/// used as the text.
/// </summary>
internal static class StringTable
{
    internal static string GetString004() => nameof(GetString004);
}
