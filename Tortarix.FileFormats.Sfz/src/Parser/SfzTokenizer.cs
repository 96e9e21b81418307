using System.Text.RegularExpressions;

namespace Tortarix.FileFormats.Sfz.Parser;

/// <summary>
/// Converts preprocessed SFZ text into an ordered sequence of <see cref="SfzToken"/> values.
/// </summary>
internal static class SfzTokenizer
{
    /// <summary>
    /// Splits only on whitespace followed by a word and '=', so values containing spaces stay
    /// whole: "sample=my file.wav volume=-6" gives "sample=my file.wav" and "volume=-6".
    /// </summary>
    private static readonly Regex OpcodeSplitRegex = new(
        @"\s+(?=\w[\w_]*\s*=)",
        RegexOptions.Compiled);

    /// <summary>Tokenizes preprocessed SFZ text into a flat token list.</summary>
    /// <param name="preprocessedText">Output of <see cref="SfzPreprocessor.Process"/>.</param>
    public static IReadOnlyList<SfzToken> Tokenize(string preprocessedText)
    {
        var tokens = new List<SfzToken>();

        foreach (string rawLine in preprocessedText.Split('\n'))
        {
            // Trim also strips a trailing '\r' left from CRLF line endings.
            string line = rawLine.Trim();
            if (string.IsNullOrEmpty(line))
                continue;

            // A single physical line may contain multiple headers and opcodes.
            int pos = 0;
            while (pos < line.Length)
            {
                // Scan for a header: <name>
                if (line[pos] == '<')
                {
                    int close = line.IndexOf('>', pos);
                    // An unclosed '<' ends scanning of this line, and any text after it is
                    // dropped.
                    if (close < 0)
                        break;

                    // Header names are trimmed and lowercased, so "< Region >" yields "region".
                    string name = line[(pos + 1)..close].Trim().ToLowerInvariant();
                    tokens.Add(new SfzToken(SfzTokenKind.Header, name));
                    pos = close + 1;
                    continue;
                }

                // Collect text until the next header (or end of line).
                int nextHeader = line.IndexOf('<', pos);
                string segment = nextHeader >= 0 ? line[pos..nextHeader] : line[pos..];

                foreach (string opcode in SplitOpcodes(segment))
                    tokens.Add(new SfzToken(SfzTokenKind.Opcode, opcode));

                pos = nextHeader < 0 ? line.Length : nextHeader;
            }
        }

        return tokens;
    }

    /// <summary>
    /// Splits a whitespace-separated string of <c>key=value</c> pairs, correctly handling
    /// quoted values that contain spaces (e.g. <c>sample="my file.wav"</c>).
    /// </summary>
    private static IEnumerable<string> SplitOpcodes(string segment)
    {
        segment = segment.Trim();
        if (string.IsNullOrEmpty(segment))
            yield break;

        // Split only on whitespace that is followed by a new key=, so values with spaces stay whole.
        string[] candidates = OpcodeSplitRegex.Split(segment);
        foreach (string token in candidates)
        {
            string trimmed = token.Trim();
            // Fragments without '=' are dropped silently rather than reported.
            if (!trimmed.Contains('='))
                continue;

            yield return trimmed;
        }
    }
}
