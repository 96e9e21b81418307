/*
 * Exception type used to report SFZ parse errors, with an optional inner exception.
 */
namespace Tortarix.FileFormats.Sfz;

public sealed class SfzParseException : Exception
{
    public SfzParseException(string message)
        : base(message) { }

    public SfzParseException(string message, Exception inner)
        : base(message, inner) { }
}
