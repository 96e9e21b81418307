namespace App.Json;

/// <summary>
/// A pattern as its named voice entries and its note spans, compared by value.
/// </summary>
internal sealed class PatternRecord : IEquatable<PatternRecord>
{
    private readonly List<NamedItemDto>? voices;
    private readonly List<NoteSpan>? events;

    /// <summary>
    /// Equality also compares this type, so an instance only equals another with the same runtime
    /// type.
    /// </summary>
    private Type RuntimeType
        => typeof(PatternRecord);

    /// <summary>The named voice entries.</summary>
    public List<NamedItemDto>? Voices
    {
        get => voices;
        init => voices = value;
    }

    /// <summary>The note spans over time.</summary>
    public List<NoteSpan>? Events
    {
        get => events;
        init => events = value;
    }

    /// <summary>Formats the members as text.</summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(nameof(PatternRecord));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Printing the lists can recurse into nested members; this throws rather than overflowing
        // the stack on very deep nesting.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append($"{nameof(Voices)} = ");
        builder.Append(Voices);
        builder.Append($", {nameof(Events)} = ");
        builder.Append(Events);
        return true;
    }
    /// <summary>Value-comparison operator.</summary>
    public static bool operator !=(PatternRecord? left, PatternRecord? right)
    {
        return !(left == right);
    }

    /// <summary>Value-comparison operator.</summary>
    public static bool operator ==(PatternRecord? left, PatternRecord? right)
    {
        return ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    }

    /// <summary>Value-based hashing across all properties.</summary>
    public override int GetHashCode()
    {
        // Lists hash and compare by reference, so two records with equal contents in separate
        // lists are not equal.
        return (System.Collections.Generic.EqualityComparer<Type>.Default.GetHashCode(RuntimeType) * -1521134295 + System.Collections.Generic.EqualityComparer<List<NamedItemDto>>.Default.GetHashCode(voices)) * -1521134295 + System.Collections.Generic.EqualityComparer<List<NoteSpan>>.Default.GetHashCode(events);
    }
    /// <summary>Value-based comparison across all properties.</summary>
    public override bool Equals(object? obj)
    {
        return Equals(obj as PatternRecord);
    }

    /// <summary>Value-based comparison across all properties.</summary>
    public bool Equals(PatternRecord? other)
    {
        // Both lists are compared by reference; a record equals its clone only because the clone
        // shares the same list instances.
        return ReferenceEquals(this, other) || (other is not null && RuntimeType == other.RuntimeType && System.Collections.Generic.EqualityComparer<List<NamedItemDto>>.Default.Equals(voices, other.voices) && System.Collections.Generic.EqualityComparer<List<NoteSpan>>.Default.Equals(events, other.events));
    }

    /// <summary>Duplicates this record, sharing its lists.</summary>
    public PatternRecord Clone()
    {
        // The copy shares its lists with the original, so a change to a list shows in both
        // records.
        return new PatternRecord(this);
    }

    /// <summary>Copy constructor that initializes every property.</summary>
    private PatternRecord(PatternRecord original)
    {
        voices = original.voices;
        events = original.events;
    }
    public PatternRecord()
    {
    }
}
