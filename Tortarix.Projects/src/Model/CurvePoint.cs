/*
 * Holds a mutable pair of a time and a level as doubles, with value-based equality, hashing, a
 * text form, copying and deconstruction. Equals, ==, != and GetHashCode all rest on the same two
 * fields plus RuntimeType, so instances of different runtime types never compare equal. ToString
 * builds its text through the overridable AppendFields hook.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Formatting;

namespace Model;

internal class CurvePoint : IEquatable<CurvePoint>
{
    private double _time;
    private double _level;

    public CurvePoint(double time, double level)
    {
        _time = time;
        _level = level;
    }

    /// <summary>
    /// Derived types override this so that equality and hashing can tell them apart from a plain
    /// CurvePoint with the same fields.
    /// </summary>
    protected virtual Type RuntimeType => typeof(CurvePoint);

    public double GetTime() => _time;

    public void SetTime(double value) => _time = value;

    public double GetLevel() => _level;

    public void SetLevel(double value) => _level = value;

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(StringTable.DecodedString226());
        builder.Append(StringTable.DecodedString1());
        // AppendFields returns true in every shown path, so a space always comes before the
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
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, rather
        // than letting deeply nested printing overflow it.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(StringTable.DecodedString227());
        builder.Append(GetTime().ToString());
        builder.Append(StringTable.DecodedString228());
        builder.Append(GetLevel().ToString());
        return true;
    }

    public static bool operator !=(CurvePoint? left, CurvePoint? right) => !(left == right);

    public static bool operator ==(CurvePoint? left, CurvePoint? right) =>
        ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    public override int GetHashCode()
    {
        int num = EqualityComparer<Type>.Default.GetHashCode(RuntimeType);
        // Each step multiplies the running hash by the constant and adds the next field's hash; in
        // the default unchecked context the product wraps instead of throwing.
        num = num * -1521134295 + EqualityComparer<double>.Default.GetHashCode(_time);
        num = num * -1521134295 + EqualityComparer<double>.Default.GetHashCode(_level);
        return num;
    }

    public override bool Equals(object? obj) => Equals(obj as CurvePoint);

    /// <summary>
    /// Uses double.Equals through the default comparer, so two NaN times count as equal here even
    /// though == on doubles would say they differ.
    /// </summary>
    public virtual bool Equals(CurvePoint? other) =>
        ReferenceEquals(this, other)
        || (other is not null
            && RuntimeType == other.RuntimeType
            && EqualityComparer<double>.Default.Equals(_time, other._time)
            && EqualityComparer<double>.Default.Equals(_level, other._level));

    /// <summary>
    /// Goes through the protected copy constructor; derived types override Clone so that a copy
    /// keeps its runtime type.
    /// </summary>
    public virtual CurvePoint Clone() => new CurvePoint(this);

    protected CurvePoint(CurvePoint original)
    {
        _time = original._time;
        _level = original._level;
    }

    public void Deconstruct(out double time, out double level)
    {
        time = GetTime();
        level = GetLevel();
    }
}
