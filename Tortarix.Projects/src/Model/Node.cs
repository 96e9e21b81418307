/*
 * Abstract base for nodes that must implement Resolve to return a Node, supplying equality,
 * hashing and a text form that depend only on RuntimeType.
 */
#nullable enable

namespace Model;

internal abstract class Node : System.IEquatable<Node>
{
	public abstract Node Resolve();
	public override bool Equals(object? obj) => Equals(obj as Node);
	public virtual bool Equals(Node? other)
	{
 // No fields are compared, so any two nodes whose RuntimeType values match are equal.
 return ReferenceEquals(this, other) || other is not null && RuntimeType == other.RuntimeType;
	}
	public override int GetHashCode() => System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(RuntimeType);
	protected virtual System.Type RuntimeType { get => typeof(Node); }
	public override string ToString()
	{
		System.Text.StringBuilder builder = new();
		_ = builder.Append(Formatting.StringTable.DecodedString205());
		_ = builder.Append(Formatting.StringTable.DecodedString1());
		if (AppendMembers(builder)) _ = builder.Append(' ');
		_ = builder.Append('}');
		return builder.ToString();
	}
	protected virtual bool AppendMembers(System.Text.StringBuilder builder)
	{
	// Returning false makes ToString skip the space, so the closing brace follows the table
	// strings directly.
	return false;
	}
	public static bool operator !=(Node? left, Node? right) => !(left == right);
	public static bool operator ==(Node? left, Node? right) => ReferenceEquals(left, right) || left is not null && left.Equals(right);
	protected Node(Node original) { }
	protected Node() { }
}
