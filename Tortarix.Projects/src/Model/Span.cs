/*
 * Stores a label and a low and a high float bound, with value equality, hashing, a text form,
 * cloning and deconstruction over all three. The bounds are kept exactly as passed: neither the
 * constructor nor SetLow and SetHigh compare them, so low can exceed high. All fields are mutable
 * and feed GetHashCode, so a Span should not be changed while it sits in a hash-based collection.
 */
#nullable enable

namespace Model;

internal class Span : System.IEquatable<Span>
{
	private string label;
	private float low;
	private float high;
	public Span(string label, float low, float high)
	{
		this.label = label;
		this.low = low;
		this.high = high;
	}
	public override bool Equals(object? obj) => Equals(obj as Span);
	public virtual bool Equals(Span? other)
	{
 // Bounds are compared with float.Equals, so a NaN bound equals another NaN bound, unlike with the
 // == operator on floats.
 return ReferenceEquals(this, other) || other is not null && RuntimeType == other.RuntimeType && System.Collections.Generic.EqualityComparer<string>.Default.Equals(label, other.label) && System.Collections.Generic.EqualityComparer<float>.Default.Equals(low, other.low) && System.Collections.Generic.EqualityComparer<float>.Default.Equals(high, other.high);
	}
	public override int GetHashCode() => (((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(RuntimeType) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(label)) * -1521134295 + System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(low)) * -1521134295 + System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(high));
	protected virtual System.Type RuntimeType { get => typeof(Span); }
	public string GetLabel() => label;
	public void SetLabel(string value) => label = value;
	public float GetLow() => low;
	public void SetLow(float value) => low = value;
	public float GetHigh() => high;
	public void SetHigh(float value) => high = value;
	public override string ToString()
	{
		System.Text.StringBuilder builder = new();
		_ = builder.Append(Formatting.StringTable.DecodedString202());
		_ = builder.Append(Formatting.StringTable.DecodedString1());
		if (AppendMembers(builder)) _ = builder.Append(' ');
		_ = builder.Append('}');
		return builder.ToString();
	}
	protected virtual bool AppendMembers(System.Text.StringBuilder builder)
	{
System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
// Starts with the same table string that NamedEntry writes before its first field, then writes the
// label and each bound formatted with the current culture.
_ = builder.Append(Formatting.StringTable.DecodedString199());
_ = builder.Append(this.GetLabel());
_ = builder.Append(Formatting.StringTable.DecodedString203());
_ = builder.Append(this.GetLow().ToString());
_ = builder.Append(Formatting.StringTable.DecodedString204());
_ = builder.Append(this.GetHigh().ToString());
	return true;
	}
	public static bool operator !=(Span? left, Span? right) => !(left == right);
	public static bool operator ==(Span? left, Span? right) => ReferenceEquals(left, right) || left is not null && left.Equals(right);
	public virtual Span Clone() {
		return new Span(this);
	}
	/// <summary>
	/// Copies all three fields, so the clone can be changed through its setters without affecting
	/// the original.
	/// </summary>
	protected Span(Span original) {
		label = original.label;
		low = original.low;
		high = original.high;
	}
	public void Deconstruct(out string label, out float low, out float high) {
		label = this.GetLabel();
		low = this.GetLow();
		high = this.GetHigh();
	}
}
