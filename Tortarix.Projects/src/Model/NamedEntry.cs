/*
 * Holds a name, an integer index and a custom name, and compares, hashes and prints all three.
 * Name and index have setters, while customName is readonly and can be set only by the constructor
 * or by an object initializer through the init accessor on CustomName. Equality requires the same
 * RuntimeType, so an instance of a type that overrides it never equals a plain NamedEntry.
 */
#nullable enable

namespace Model;

internal class NamedEntry : System.IEquatable<NamedEntry>
{
	private string name;
	private int index;
	private readonly string customName;
	public NamedEntry(string name, int index, string CustomName)
	{
		this.name = name;
		this.index = index;
		customName = CustomName;
	}
	public override bool Equals(object? obj) => Equals(obj as NamedEntry);
	public virtual bool Equals(NamedEntry? other)
	{
 // All three fields take part, so two entries with the same name and index but different custom
 // names are not equal. The string comparison is ordinal and case-sensitive.
 return ReferenceEquals(this, other) || other is not null && RuntimeType == other.RuntimeType && System.Collections.Generic.EqualityComparer<string>.Default.Equals(name, other.name) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(index, other.index) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(customName, other.customName);
	}
	/// <summary>
	/// Each step multiplies the running hash by -1521134295 before adding the next field's hash, so
	/// the same values in another field order give a different result.
	/// </summary>
	public override int GetHashCode() => (((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(RuntimeType) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(name)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(index)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(customName));
	protected virtual System.Type RuntimeType { get => typeof(NamedEntry); }
	public string GetName() => name;
	public void SetName(string value) => name = value;
	public int GetIndex() => index;
	public void SetIndex(int value) => index = value;
	public override string ToString()
	{
		System.Text.StringBuilder builder = new();
		_ = builder.Append(Formatting.StringTable.DecodedString198());
		_ = builder.Append(Formatting.StringTable.DecodedString1());
		if (AppendMembers(builder)) _ = builder.Append(' ');
		_ = builder.Append('}');
		return builder.ToString();
	}
	protected virtual bool AppendMembers(System.Text.StringBuilder builder)
	{
System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
_ = builder.Append(Formatting.StringTable.DecodedString199());
_ = builder.Append(this.GetName());
_ = builder.Append(Formatting.StringTable.DecodedString200());
_ = builder.Append(this.GetIndex().ToString());
_ = builder.Append(Formatting.StringTable.DecodedString201());
_ = builder.Append(this.CustomName);
	return true;
	}
	public static bool operator !=(NamedEntry? left, NamedEntry? right) => !(left == right);
	public static bool operator ==(NamedEntry? left, NamedEntry? right) => ReferenceEquals(left, right) || left is not null && left.Equals(right);
	public string CustomName { get => customName; init => customName = value; }
	public virtual NamedEntry Clone() {
		return new NamedEntry(this);
	}
	/// <summary>
	/// Copies the fields one by one. Strings are immutable, so later setter calls on either
	/// instance do not affect the other.
	/// </summary>
	protected NamedEntry(NamedEntry original) {
		name = original.name;
		index = original.index;
		customName = original.customName;
	}
	public void Deconstruct(out string name, out int index, out string CustomName) {
		name = this.GetName();
		index = this.GetIndex();
		CustomName = this.CustomName;
	}
}
