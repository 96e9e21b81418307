using System.Globalization;
using Tortarix.Theory;

namespace Tortarix.Generative.Scripting;

/// <summary>
/// A value a script expression can produce: a number, or text.
///
/// <para>
/// The music listings only need numbers, but the generator scripts take <c>"dom7"</c> as a
/// chord quality — and everything built on <see cref="ChordQualityExtensions"/> speaks text
/// ("major", "minor", "dom7"), which is what a script writer types. One value type keeps
/// comparisons honest: <c>chord_quality == "dom7"</c> is true, <c>chord_quality == 8</c>
/// just reports false, and the two never mean the same thing anyway.
/// </para>
/// </summary>
readonly struct ScriptValue
{
    /// <summary>
    /// Private so values are only made through Num, Text and Bool, which keep IsString and Str
    /// consistent: Str is set only for text.
    /// </summary>
    private ScriptValue(double number, string? str, bool isString)
    {
        Number = number;
        Str = str;
        IsString = isString;
    }

    public double Number { get; }
    public string? Str { get; }
    public bool IsString { get; }

    public static ScriptValue Num(double n) => new(n, null, false);
    public static ScriptValue Text(string s) => new(0, s, true);
    /// <summary>
    /// Booleans are plain numbers 1 and 0, so a condition result can be used in arithmetic and
    /// tested by IsTruthy.
    /// </summary>
    public static ScriptValue Bool(bool b) => new(b ? 1 : 0, null, false);

    /// Conditions: zero and the empty string count as no.
    public bool IsTruthy => IsString ? !string.IsNullOrEmpty(Str) : Number != 0;

    /// <summary>
    /// Text is never converted to a number; a number-only operation on text fails at the given
    /// script line instead.
    /// </summary>
    public double AsNumber(int line) => IsString
        ? throw new ScriptException("expected a number but got text", line)
        : Number;

    /// For log output and error messages — not for round-tripping.
    public string Display() => IsString ? Str ?? "" : Number.ToString("0.###", CultureInfo.InvariantCulture);
}
