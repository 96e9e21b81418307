/*
 * Holds a mutable title and a list of Item values, with value-style equality, hashing, a text
 * form, shallow cloning and deconstruction. Equals and GetHashCode both read the title, the list
 * reference and RuntimeType, so a group used as a dictionary key must not have SetTitle or
 * SetItems called while it is stored. Clone goes through the protected copy constructor, and
 * ToString calls the overridable AppendMembers to write the fields.
 */
#nullable enable

namespace Model;

internal class Group : System.IEquatable<Group>
{
	private string title;
	private System.Collections.Generic.List<Item> items;
	public Group(string title, System.Collections.Generic.List<Item> items)
	{
		this.title = title;
		this.items = items;
	}
	public override bool Equals(object? obj) => Equals(obj as Group);
	public virtual bool Equals(Group? other)
	{
 // The list is compared with the default comparer for List<Item>, which is reference equality, so
 // two groups holding distinct lists with equal items are not equal.
 return ReferenceEquals(this, other) || other is not null && RuntimeType == other.RuntimeType && System.Collections.Generic.EqualityComparer<string>.Default.Equals(title, other.title) && System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<Item>>.Default.Equals(items, other.items);
	}
	public override int GetHashCode() => ((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(RuntimeType) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(title)) * -1521134295 + System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<Item>>.Default.GetHashCode(items));
	protected virtual System.Type RuntimeType { get => typeof(Group); }
	public string GetTitle() => title;
	public void SetTitle(string value) => title = value;
	public System.Collections.Generic.List<Item> GetItems() => items;
	public void SetItems(System.Collections.Generic.List<Item> value) => items = value;
	public override string ToString()
	{
		System.Text.StringBuilder builder = new();
		_ = builder.Append(Formatting.StringTable.DecodedString206());
		_ = builder.Append(Formatting.StringTable.DecodedString1());
		if (AppendMembers(builder)) _ = builder.Append(' ');
		_ = builder.Append('}');
		return builder.ToString();
	}
	protected virtual bool AppendMembers(System.Text.StringBuilder builder)
	{
System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
_ = builder.Append(Formatting.StringTable.DecodedString99());
_ = builder.Append(this.GetTitle());
_ = builder.Append(Formatting.StringTable.DecodedString207());
// The cast to object means the list's own ToString is used, which gives its type name rather than
// the items it holds.
_ = builder.Append((object) this.GetItems());
	return true;
	}
	public static bool operator !=(Group? left, Group? right) => !(left == right);
	public static bool operator ==(Group? left, Group? right) => ReferenceEquals(left, right) || left is not null && left.Equals(right);
	public virtual Group Clone() {
		return new Group(this);
	}
	/// <summary>
	/// The copy shares the same list instance with the original, so adding an item to one group's
	/// list also shows in the clone.
	/// </summary>
	protected Group(Group original) {
		title = original.title;
		items = original.items;
	}
	public void Deconstruct(out string title, out System.Collections.Generic.List<Item> items) {
		title = this.GetTitle();
		items = this.GetItems();
	}
}
