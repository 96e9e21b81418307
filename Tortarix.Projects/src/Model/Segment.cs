/*
 * Holds a numbered span with a long start and end and a float weight, each mutable through a
 * Get/Set pair. The constructor stores values as given, so start may exceed end. Equality, hashing
 * and Clone cover all four fields and RuntimeType, and ToString writes them through AppendFields
 * in the order number, start, end, weight.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Formatting;

namespace Model;

internal class Segment : IEquatable<Segment>
{
    private int _number;
    private long _start;
    private long _end;
    private float _weight;

    /// <summary>
    /// Weight is 1 when the caller omits it; no range check is made on any argument.
    /// </summary>
    public Segment(int number, long start, long end, float weight = 1f)
    {
        _number = number;
        _start = start;
        _end = end;
        _weight = weight;
    }

    /// <summary>
    /// Compared in Equals and hashed first, so a derived type with its own override never equals a
    /// base Segment holding the same four values.
    /// </summary>
    protected virtual Type RuntimeType => typeof(Segment);

    public int GetNumber() => _number;

    public void SetNumber(int value) => _number = value;

    public long GetStart() => _start;

    public void SetStart(long value) => _start = value;

    public long GetEnd() => _end;

    public void SetEnd(long value) => _end = value;

    public float GetWeight() => _weight;

    public void SetWeight(float value) => _weight = value;

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(StringTable.DecodedString232());
        builder.Append(StringTable.DecodedString1());
        // The hook always returns true here, so the output always ends with a space and then the
        // closing brace.
        if (AppendFields(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    protected virtual bool AppendFields(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException if the stack is near its limit, before any
        // field text is appended.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.DecodedString58());
        builder.Append(GetNumber().ToString());
        builder.Append(StringTable.DecodedString70());
        builder.Append(GetStart().ToString());
        builder.Append(StringTable.DecodedString71());
        builder.Append(GetEnd().ToString());
        builder.Append(StringTable.DecodedString233());
        builder.Append(GetWeight().ToString());
        return true;
    }

    public static bool operator !=(Segment? left, Segment? right) => !(left == right);

    public static bool operator ==(Segment? left, Segment? right) =>
        ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <summary>
    /// Every field is mutable and feeds the hash, so changing one after the instance is put in a
    /// HashSet or used as a dictionary key leaves it filed under its old hash.
    /// </summary>
    public override int GetHashCode()
    {
        int num = EqualityComparer<Type>.Default.GetHashCode(RuntimeType);
        num = num * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_number);
        num = num * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_start);
        num = num * -1521134295 + EqualityComparer<long>.Default.GetHashCode(_end);
        num = num * -1521134295 + EqualityComparer<float>.Default.GetHashCode(_weight);
        return num;
    }

    public override bool Equals(object? obj) => Equals(obj as Segment);

    /// <summary>
    /// The checks stop at the first differing field; weight uses float.Equals, so two NaN weights
    /// match each other.
    /// </summary>
    public virtual bool Equals(Segment? other) =>
        ReferenceEquals(this, other)
        || (other is not null
            && RuntimeType == other.RuntimeType
            && EqualityComparer<int>.Default.Equals(_number, other._number)
            && EqualityComparer<long>.Default.Equals(_start, other._start)
            && EqualityComparer<long>.Default.Equals(_end, other._end)
            && EqualityComparer<float>.Default.Equals(_weight, other._weight));

    /// <summary>
    /// Virtual so a derived type can return a copy of its own type; the copy shares nothing mutable
    /// with the original, since every field is a value type.
    /// </summary>
    public virtual Segment Clone() => new Segment(this);

    protected Segment(Segment original)
    {
        _number = original._number;
        _start = original._start;
        _end = original._end;
        _weight = original._weight;
    }

    /// <summary>
    /// Lets callers write var (number, start, end, weight) = segment; the values come through the
    /// getters.
    /// </summary>
    public void Deconstruct(out int number, out long start, out long end, out float weight)
    {
        number = GetNumber();
        start = GetStart();
        end = GetEnd();
        weight = GetWeight();
    }
}
