/*
 * Holds a song's title together with a rate, a long offset and a tempo, which default to 0, 0 and
 * 120 when omitted. All four fields are settable after construction, and all take part in
 * equality, hashing and ToString; comparisons also require the same RuntimeType. Clone yields an
 * independent header, since every field is a string or a value type and strings cannot be changed
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Formatting;

namespace Model;

internal class SongHeader : IEquatable<SongHeader>
{
    private string _title;
    private double _rate;
    private long _offset;
    private double _tempo;

    /// <summary>
    /// Title is stored without a null check; a null title hashes to 0 through the default comparer
    /// and appends nothing in ToString.
    /// </summary>
    public SongHeader(string title, double rate = 0, long offset = 0, double tempo = 120)
    {
        _title = title;
        _rate = rate;
        _offset = offset;
        _tempo = tempo;
    }

    /// <summary>
    /// Hashed before the fields, so a derived header type gets a different starting value even with
    /// identical fields.
    /// </summary>
    protected virtual Type RuntimeType => typeof(SongHeader);

    public string GetTitle() => _title;

    public void SetTitle(string value) => _title = value;

    public double GetRate() => _rate;

    public void SetRate(double value) => _rate = value;

    public long GetOffset() => _offset;

    public void SetOffset(long value) => _offset = value;

    public double GetTempo() => _tempo;

    public void SetTempo(double value) => _tempo = value;

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(StringTable.DecodedString229());
        builder.Append(StringTable.DecodedString1());
        // AppendFields returns true, so a space is always written before the closing brace.
        if (AppendFields(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    protected virtual bool AppendFields(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException rather than overflowing if the stack is
        // already nearly exhausted.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.DecodedString145());
        // Title text goes in as is, and a null title contributes nothing.
        builder.Append(GetTitle());
        builder.Append(StringTable.DecodedString230());
        builder.Append(GetRate().ToString());
        builder.Append(StringTable.DecodedString231());
        builder.Append(GetOffset().ToString());
        builder.Append(StringTable.DecodedString100());
        builder.Append(GetTempo().ToString());
        return true;
    }

    public static bool operator !=(SongHeader? left, SongHeader? right) => !(left == right);

    public static bool operator ==(SongHeader? left, SongHeader? right) =>
        ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    public override int GetHashCode()
    {
        int num = EqualityComparer<Type>.Default.GetHashCode(RuntimeType);
        // String hashing is by content, so two headers whose titles are equal but held in
        // different string instances still hash alike.
        num = num * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_title);
        num = num * -1521134295 + EqualityComparer<double>.Default.GetHashCode(_rate);
        num = num * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_offset);
        num = num * -1521134295 + EqualityComparer<double>.Default.GetHashCode(_tempo);
        return num;
    }

    public override bool Equals(object? obj) => Equals(obj as SongHeader);

    /// <summary>
    /// Title comparison is ordinal and case-sensitive, as string.Equals is by default; rate and
    /// tempo use double.Equals, so NaN matches NaN.
    /// </summary>
    public virtual bool Equals(SongHeader? other) =>
        ReferenceEquals(this, other)
        || (other is not null
            && RuntimeType == other.RuntimeType
            && EqualityComparer<string>.Default.Equals(_title, other._title)
            && EqualityComparer<double>.Default.Equals(_rate, other._rate)
            && EqualityComparer<long>.Default.Equals(_offset, other._offset)
            && EqualityComparer<double>.Default.Equals(_tempo, other._tempo));

    public virtual SongHeader Clone() => new SongHeader(this);

    /// <summary>
    /// Reached only through Clone or a derived type; strings are shared, but that is harmless
    /// because a later SetTitle replaces the reference rather than editing it.
    /// </summary>
    protected SongHeader(SongHeader original)
    {
        _title = original._title;
        _rate = original._rate;
        _offset = original._offset;
        _tempo = original._tempo;
    }

    /// <summary>
    /// Supports var (title, rate, offset, tempo) = header; the values come through the getters.
    /// </summary>
    public void Deconstruct(out string title, out double rate, out long offset, out double tempo)
    {
        title = GetTitle();
        rate = GetRate();
        offset = GetOffset();
        tempo = GetTempo();
    }
}
