/*
 * Represents an entry with a label, a byte priority, a float weight and an optional technique
 * string, with value equality across all four, hashing, a text form, cloning and deconstruction.
 * Label, priority and weight have setters, while technique is readonly and can be set only by the
 * constructor or by an object initializer through the init accessor. Because hashing reads the
 * mutable fields, changing them on an instance held in a hash-based collection leaves it stored
 * under its old hash.
 */
#nullable enable

namespace Model;

internal class Item : System.IEquatable<Item>
{
	private string label;
	private byte priority;
	private float weight;
	private readonly string? technique;
	public Item(string label, byte priority, float weight, string? Technique = null)
	{
		this.label = label;
		this.priority = priority;
		this.weight = weight;
		technique = Technique;
	}
	public override bool Equals(object? obj) => Equals(obj as Item);
	public virtual bool Equals(Item? other)
	{
 // Weights are compared with float.Equals, so two NaN weights count as equal, and 0 and -0 count
 // as equal too. RuntimeType must also match, so a derived type that overrides it never equals a
 // plain Item.
 return ReferenceEquals(this, other) || other is not null && RuntimeType == other.RuntimeType && System.Collections.Generic.EqualityComparer<string>.Default.Equals(label, other.label) && System.Collections.Generic.EqualityComparer<byte>.Default.Equals(priority, other.priority) && System.Collections.Generic.EqualityComparer<float>.Default.Equals(weight, other.weight) && System.Collections.Generic.EqualityComparer<string?>.Default.Equals(technique, other.technique);
	}
	/// <summary>
	/// A null technique contributes 0 to the hash instead of going through the string comparer.
	/// </summary>
	public override int GetHashCode() => ((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(RuntimeType) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(label)) * -1521134295 + System.Collections.Generic.EqualityComparer<byte>.Default.GetHashCode(priority)) * -1521134295 + System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(weight)) * -1521134295 + (technique is null ? 0 : System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(technique)));
	protected virtual System.Type RuntimeType { get => typeof(Item); }
	public string GetLabel() => label;
	public void SetLabel(string value) => label = value;
	public byte GetPriority() => priority;
	public void SetPriority(byte value) => priority = value;
	public float GetWeight() => weight;
	public void SetWeight(float value) => weight = value;
	public string? Technique { get => technique; init => technique = value; }
	public override string ToString()
	{
		System.Text.StringBuilder builder = new();
		_ = builder.Append(Formatting.StringTable.DecodedString208());
		_ = builder.Append(Formatting.StringTable.DecodedString1());
		if (AppendMembers(builder)) _ = builder.Append(' ');
		_ = builder.Append('}');
		return builder.ToString();
	}
	protected virtual bool AppendMembers(System.Text.StringBuilder builder)
	{
// Throws InsufficientExecutionStackException when the stack is nearly exhausted, instead of
// letting deeply nested formatting overflow it.
System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
_ = builder.Append(Formatting.StringTable.DecodedString209());
_ = builder.Append(this.GetLabel());
_ = builder.Append(Formatting.StringTable.DecodedString210());
// Priority and weight are formatted with the current culture, so a weight of 1.5 may print as 1,5.
_ = builder.Append(this.GetPriority().ToString());
_ = builder.Append(Formatting.StringTable.DecodedString59());
_ = builder.Append(this.GetWeight().ToString());
_ = builder.Append(Formatting.StringTable.DecodedString211());
_ = builder.Append(this.Technique);
	return true;
	}
	public static bool operator !=(Item? left, Item? right) => !(left == right);
	public static bool operator ==(Item? left, Item? right) => ReferenceEquals(left, right) || left is not null && left.Equals(right);
	public virtual Item Clone() {
		return new Item(this);
	}
	protected Item(Item original) {
		label = original.label;
		priority = original.priority;
		weight = original.weight;
		technique = original.technique;
	}
	public void Deconstruct(out string label, out byte priority, out float weight, out string? Technique) {
		label = this.GetLabel();
		priority = this.GetPriority();
		weight = this.GetWeight();
		Technique = this.Technique;
	}
}
