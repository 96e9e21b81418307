namespace Tortarix.FileFormats.Sfz.DTO;

/// <summary>A collection of global opcodes. Opcodes declared after a &lt;global&gt; header and before the first &lt;group&gt;, &lt;region&gt;, &lt;control&gt;, or &lt;master&gt; header apply to all instruments in the sfz file.</summary>
public record SfzGlobal
{
	/// <summary>A label for this block, from the &lt;global&gt; header or downgraded headers.</summary>
	public required string Label { get; init; }

	/// <summary>The opcodes that were specified in the block.</summary>
	public required IReadOnlyList<OpCode> Opcodes { get; init; }
}
