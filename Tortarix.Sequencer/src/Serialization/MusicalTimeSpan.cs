using System.Text.Json;
using Tortarix.Core.Serialization;

namespace Tortarix.Sequencer.Serialization;

/// <summary>
/// A position or length in musical time, counted in ticks at <see cref="SequencerClock.QuarterNote"/>
/// per quarter note. Project files hold it as that tick count, the form every other tick field of
/// the files has.
/// </summary>
public readonly record struct MusicalTimeSpan(long Ticks) : IMusicalTime<MusicalTimeSpan>
{
    public static MusicalTimeSpan FromTicks(long ticks) => new(ticks);

    public static MusicalTimeSpan ReadJson(ref Utf8JsonReader reader) => new(reader.GetInt64());

    public void WriteJson(Utf8JsonWriter writer) => writer.WriteNumberValue(Ticks);
}
