/*
 * Holds one nullable string as a Model.Effect subtype, with value equality, copying and text
 * output. ToString opens with fixed table strings, then AppendMembers writes the base members, a
 * separator if the base wrote any, a label and the held string; a closing brace ends it. Equality
 * and hashing combine the base state with the string.
 */
namespace App.Migrations
{
    internal class StringValue : Model.Effect
    {
        private string? sourceCode;

        public StringValue(string? value) 
        { 
            this.sourceCode = value; 
        }

        protected override System.Type ActualType => typeof(StringValue);

        public string? Duplicate()
        {
            return this.sourceCode;
        }

        public void SetValue(string? value)
        {
            this.sourceCode = value;
        }

        public override string ToString()
        {
            var builder = new System.Text.StringBuilder();
            builder.Append(Formatting.StringTable.DecodedString366());
            builder.Append(Formatting.StringTable.DecodedString1());

            // AppendMembers here returns true in every case, so the space before the closing brace
            // is added each time.
            if (AppendMembers(builder))
            {
                builder.Append(' ');
            }

            builder.Append('}');

            return builder.ToString();
        }

        protected override bool AppendMembers(System.Text.StringBuilder builder)
        {
            if (base.AppendMembers(builder))
                builder.Append(Formatting.StringTable.DecodedString317());

            builder.Append(Formatting.StringTable.DecodedString365());
            builder.Append((object?)this.Duplicate());

            return true;
        }

        public static bool operator !=(StringValue? left, StringValue? right)
        {
            return !(left == right);
        }

        public static bool operator ==(StringValue? left, StringValue? right)
        {
            // The same reference, including both null, is equal; otherwise left must be non-null
            // and decides through Equals, so null on one side only gives false.
            return (object?)left == right || left is not null && left.Equals(right);
        }

        public override int GetHashCode()
        {
            // A null string hashes to 0 through the default comparer, so a null value still yields
            // a hash.
            return base.GetHashCode() * -1521134295 + System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(this.sourceCode!);
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as StringValue);
        }

        public sealed override bool Equals(Model.Effect? other)
        {
            // Routing through Equals(object) turns a Model.Effect that is not a StringValue into
            // null, which then compares unequal.
            return Equals((object?)other);
        }

        public virtual bool Equals(StringValue? other)
        {
            // The reference check comes first; then the base state must match and the strings are
            // compared ordinally.
            return (object)this == other || base.Equals((Model.Effect?)other) && System.Collections.Generic.EqualityComparer<string?>.Default.Equals(this.sourceCode, other!.sourceCode);
        }

        [global::System.Runtime.CompilerServices.PreserveBaseOverrides]
        public virtual StringValue Clone()
        {
            return new StringValue(this);
        }

        /// <summary>
        /// Clone relies on this to pass original to the base constructor and then copy the string
        /// reference.
        /// </summary>
        protected StringValue(StringValue original) : base(original)
        {
            this.sourceCode = original.sourceCode;
        }

        public void CopyValue(out string? value)
        {
            value = this.Duplicate();
        }
    }
}
