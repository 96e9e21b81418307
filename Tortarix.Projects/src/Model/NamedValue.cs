/*
 * Immutable record that holds a name, an integer rank and a note string.
 */
namespace Model;

internal record NamedValue(string Name, int Rank, string Note);
