using System.Text;
using System.Text.RegularExpressions;

namespace Tortarix.FileFormats.Sfz.Parser;

/// <summary>
/// Expands <c>#include</c> directives and substitutes <c>$VAR</c> macros defined via <c>#define</c>.
/// Produces a single flattened string ready for <see cref="SfzTokenizer"/>.
/// </summary>
internal sealed class SfzPreprocessor
{
    private readonly HashSet<string> _includeStack = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Preprocesses the SFZ file at <paramref name="filePath"/>.
    /// </summary>
    /// <param name="filePath">Absolute or relative path to the top-level .sfz file.</param>
    /// <param name="initialDefines">
    /// Optional defines to seed before processing — e.g. instrument context defines injected by the player.
    /// Keys must include the leading <c>$</c> sigil.
    /// </param>
    /// <returns>Flattened SFZ text with all includes resolved and defines substituted.</returns>
    public string Process(string filePath, IReadOnlyDictionary<string, string>? initialDefines = null)
    {
        _includeStack.Clear();

        string rootDirectory = Path.GetDirectoryName(Path.GetFullPath(filePath))
            ?? throw new InvalidOperationException($"Cannot resolve directory for: {filePath}");

        var defines = initialDefines is not null
            ? new Dictionary<string, string>(initialDefines, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);

        return ProcessFile(filePath, rootDirectory, defines);
    }

    private string ProcessFile(string filePath, string rootDir, Dictionary<string, string> defines)
    {
        filePath = Path.GetFullPath(filePath);
        if (!_includeStack.Add(filePath))
            throw new InvalidOperationException($"Circular #include detected: {filePath}");

        var currentFileDir = Path.GetDirectoryName(filePath)!;
        // SFZ allows /* … */ block comments as well; they are cut out before the line pass.
        string[] lines = Regex.Replace(File.ReadAllText(filePath), @"/\*.*?\*/", "", RegexOptions.Singleline).Split('\n');
        var sb = new StringBuilder();

        foreach (string rawLine in lines)
        {
            string line = rawLine.Trim();

            // Skip full-line comments.
            if (line.StartsWith("//", StringComparison.Ordinal))
                continue;

            // Strip inline comments.
            int commentPos = FindInlineComment(line);
            if (commentPos >= 0)
                line = line[..commentPos].TrimEnd();

            if (string.IsNullOrEmpty(line))
                continue;

            if (line.StartsWith("#define", StringComparison.OrdinalIgnoreCase))
            {
                ParseDefine(line, defines);
                continue;
            }

            if (line.Contains("#include", StringComparison.OrdinalIgnoreCase))
            {
                ProcessInlineIncludes(line, rootDir, currentFileDir, defines, sb);
                continue;
            }

            sb.AppendLine(ApplyDefines(line, defines));
        }

        _includeStack.Remove(filePath);
        return sb.ToString();
    }

    private void ProcessInlineIncludes(
        string line,
        string rootDir,
        string currentFileDir,
        Dictionary<string, string> defines,
        StringBuilder output)
    {
        string remaining = line;
        while (true)
        {
            int idx = remaining.IndexOf("#include", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                break;

            // Emit any opcode text before the #include.
            string before = remaining[..idx].TrimEnd();
            if (!string.IsNullOrEmpty(before))
                output.AppendLine(ApplyDefines(before, defines));

            // Extract the path: `#include "path"`.
            string segment = ApplyDefines(remaining[idx..], defines);
            string? resolvedIncludePath;
            int consumed;
            (resolvedIncludePath, consumed) = ParseIncludePath(segment, rootDir, currentFileDir);

            if (resolvedIncludePath is not null)
                output.AppendLine(ProcessFile(resolvedIncludePath, rootDir, defines));

            remaining = segment[consumed..];
        }

        // Emit any opcode text after the last #include.
        string rest = remaining.Trim();
        if (!string.IsNullOrEmpty(rest))
            output.AppendLine(ApplyDefines(rest, defines));
    }

    /// <summary>
    /// Parses <c>#include "path"</c> and resolves it. If the file is not found relative to
    /// <paramref name="rootDir"/>, tries the including file's directory and then walks up the
    /// directory tree toward the filesystem root until found.
    /// Returns (null, end) when the segment contains no valid quoted path.
    /// </summary>
    private static (string? path, int consumed) ParseIncludePath(string segment, string rootDir, string currentFileDir)
    {
        int start = segment.IndexOf('"');
        if (start < 0)
            return (null, segment.Length);

        int end = segment.IndexOf('"', start + 1);
        if (end < 0)
            return (null, segment.Length);

        string raw = segment[(start + 1)..end].Replace('/', Path.DirectorySeparatorChar);

        string fromSfzLib = Path.GetFullPath(Path.Combine(rootDir, raw));
        if (File.Exists(fromSfzLib) || rootDir == currentFileDir)
            return (fromSfzLib, end + 1);

        string fromInstrumentDir = Path.GetFullPath(Path.Combine(currentFileDir, raw));
        if (File.Exists(fromInstrumentDir))
            return (fromInstrumentDir, end + 1);

        // Walk ancestor directories: the SFZ library root may itself be nested under a higher root.
        for (string? ancestor = Path.GetDirectoryName(rootDir);
             ancestor is not null && ancestor.Length >= 3;
             ancestor = Path.GetDirectoryName(ancestor))
        {
            string ancestorPath = Path.GetFullPath(Path.Combine(ancestor, raw));
            if (File.Exists(ancestorPath))
                return (ancestorPath, end + 1);
        }

        // Return the root-relative resolution even though it was not found.
        return (fromSfzLib, end + 1);
    }

    /// <summary>
    /// Parses <c>#define $VAR value</c> and stores the result in <paramref name="defines"/>.
    /// Only variable names beginning with <c>$</c> are stored.
    /// </summary>
    private static void ParseDefine(string line, Dictionary<string, string> defines)
    {
        // #define $VAR value
        ReadOnlySpan<char> span = line.AsSpan()[7..].TrimStart();
        int spaceIdx = span.IndexOf(' ');
        if (spaceIdx < 0)
            return;

        string varName = span[..spaceIdx].ToString();
        string value = span[(spaceIdx + 1)..].Trim().ToString();

        if (varName.StartsWith('$'))
            defines[varName] = value;
    }

    private static string ApplyDefines(string line, Dictionary<string, string> defines)
    {
        if (defines.Count == 0 || !line.Contains('$'))
            return line;

        // Longest names first, so $KEY does not rewrite the start of $KEYSW.
        foreach ((string macro, string value) in defines.OrderByDescending(d => d.Key.Length))
            line = line.Replace(macro, value, StringComparison.Ordinal);

        return line;
    }

    /// <summary>
    /// Finds an inline <c>//</c> comment, ignoring <c>//</c> tokens inside quoted strings.
    /// Returns -1 if no comment found.
    /// </summary>
    private static int FindInlineComment(string line)
    {
        bool inQuote = false;
        for (int i = 0; i < line.Length - 1; i++)
        {
            if (line[i] == '"')
                inQuote = !inQuote;

            if (!inQuote && line[i] == '/' && line[i + 1] == '/')
                return i;
        }

        return -1;
    }
}
