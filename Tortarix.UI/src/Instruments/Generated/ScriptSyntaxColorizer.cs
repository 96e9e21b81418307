using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Tortarix.Generative.Scripting;
using Tortarix.UI.Core.Theme;

namespace Tortarix.UI.Instruments.Generated;

/// <summary>
/// Colors the script editor: comments, quoted strings, keywords, functions
/// and bare-word values, using <c>ScriptVocabulary</c> as its single
/// vocabulary source.
/// </summary>
internal sealed class ScriptSyntaxColorizer : DocumentColorizingTransformer
{
    private static HashSet<string> BuildKeywords()
    {
        // Keywords come first, and handler words are added to this same set.
        HashSet<string> keywords = ScriptVocabulary.All
            .Where(s => s.Kind == ScriptSymbolKind.Keyword)
            .Select(s => s.Name)
            .ToHashSet();

        // Every word of a handler's name ("on source_note") counts as a keyword; the vocabulary
        // lists no symbol of kind Command.
        foreach (ScriptSymbol symbol in ScriptVocabulary.All.Where(s => s.Kind == ScriptSymbolKind.Handler))
            foreach (string part in symbol.Name.Split(' '))
                keywords.Add(part);
        return keywords;
    }

    private static readonly HashSet<string> Keywords = BuildKeywords();

    private static readonly HashSet<string> Functions = ScriptVocabulary.Functions
        .Select(s => s.Name)
        .ToHashSet();

    /// <summary>Bare-word values from the same vocabulary source as the
    /// keywords and functions.</summary>
    private static readonly HashSet<string> Values = ScriptVocabulary.All
        .Where(s => s.Kind == ScriptSymbolKind.Value)
        .Select(s => s.Name)
        .ToHashSet();

    protected override void ColorizeLine(DocumentLine line)
    {
        string text = CurrentContext.Document.GetText(line);
        int offset = line.Offset;
        int i = 0;
        while (i < text.Length)
        {
            char ch = text[i];
            // A '#' ends the line as a comment only outside quotes, because the string scan below
            // consumes any '#' between quotes.
            if (ch == '#')
            {
                Paint(offset + i, offset + text.Length, KiwiPalette.SubText1);
                return;
            }
            if (ch == '"')
            {
                int start = i++;
                while (i < text.Length && text[i] != '"')
                    i++;
                // An unclosed string is painted through to the end of the line.
                if (i < text.Length)
                    i++; // closing quote, unless the line runs out first
                Paint(offset + start, offset + i, KiwiPalette.Good);
                continue;
            }
            // Words start with a letter or underscore. In "3x" the digit is stepped over, and "x"
            // is then read as its own word.
            if (char.IsLetter(ch) || ch == '_')
            {
                int start = i;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                    i++;
                // Words not in any vocabulary set are left in the default colour.
                string? color = ColorFor(text[start..i]);
                if (color is not null)
                    Paint(offset + start, offset + i, color);
            }
            else
            {
                // Any other character moves the scan forward by one, so the loop always advances.
                i++;
            }
        }
    }

    private static string? ColorFor(string word)
    {
        // The checks run in order, so a name in several sets always takes the keyword colour, then
        // the function colour.
        if (Keywords.Contains(word)) return KiwiPalette.AccentBright;
        if (Functions.Contains(word)) return "#5b9bd5";
        if (Values.Contains(word)) return KiwiPalette.Neutral;
        return null;
    }

    private void Paint(int startOffset, int endOffset, string color)
    {
        IBrush brush = Brush.Parse(color);
        ChangeLinePart(startOffset, endOffset, el => el.TextRunProperties.SetForegroundBrush(brush));
    }
}
