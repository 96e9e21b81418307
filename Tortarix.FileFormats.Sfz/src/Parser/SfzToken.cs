namespace Tortarix.FileFormats.Sfz.Parser;

/// <summary>A single lexical token from a preprocessed SFZ file.</summary>
/// <param name="Kind">The kind of token.</param>
/// <param name="Value">
/// For <see cref="SfzTokenKind.Header"/>: the region name (e.g. <c>region</c>, <c>group</c>).<br/>
/// For <see cref="SfzTokenKind.Opcode"/>: the raw <c>key=value</c> string.
/// </param>
internal record SfzToken(SfzTokenKind Kind, string Value);
