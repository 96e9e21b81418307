/*
 * Six token categories for script text, with Eof marking the input's end.
 */
namespace Tortarix.Generative.Scripting;

internal enum TokenType { Identifier, Number, String, Operator, Newline, Eof }
