namespace Tortarix.Genre.Model;

/// <summary>
/// What a Section is <em>for</em>. Roles select register (verse reads
/// low, chorus high), density, and energy; they are not free mood
/// tags. A Genre binds each role to concrete Events through Section
/// Archetype binders.
/// </summary>
public enum SectionRole
{
    /// <summary>
    /// Members carry implicit ordinal values, so inserting or reordering shifts any stored or
    /// serialized numbers.
    /// </summary>
    Intro,
    Verse,
    PreChorus,
    Chorus,
    Bridge,
    Solo,
    Drop,
    Breakdown,
    Outro,
    Head,
    Interlude,
    Transition,
    Groove,
    Underscore,
    Development,
}
