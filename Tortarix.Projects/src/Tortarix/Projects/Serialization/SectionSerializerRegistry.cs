using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Model;


namespace Tortarix.Projects.Serialization;

/// <summary>
/// Registry wiring every <see cref="ITrackPattern"/> alternative to its
/// <see cref="ISectionSerializer"/>. Pattern-side dispatch (save) is keyed by the C# runtime
/// type of any <see cref="ITrackPattern"/>; data-side dispatch (load) is keyed by the wire
/// discriminator carried on <see cref="InstrumentSectionData"/>.
/// </summary>
internal static class SectionSerializerRegistry
{
    /// <summary>Every registered serializer.</summary>
    public static IReadOnlyList<ISectionSerializer> All => Serializers;

    /// <summary>
    /// Each serializer has to declare a unique PatternType, DataType and Discriminator. If any
    /// repeats, ToDictionary throws while the class is being initialised, which makes every call
    /// into the registry fail.
    /// </summary>
    private static readonly IReadOnlyList<ISectionSerializer> Serializers = new ISectionSerializer[]
    {
        new MelodicSectionSerializer(),
        new DrumSectionSerializer(),
        new GuitarSectionSerializer(),
        new WindSectionSerializer(),
        new BowedStringsSectionSerializer(),
        new AudioClipSectionSerializer(),
        new VoiceSectionSerializer(),
    };
    /// <summary>
    /// Lookup is by exact runtime type, so a subclass of a registered pattern or data type matches
    /// nothing and makes Serialize or Deserialize throw.
    /// </summary>
    private static readonly Dictionary<Type, ISectionSerializer> ByPatternType = Serializers.ToDictionary(s => s.PatternType);
    private static readonly Dictionary<Type, ISectionSerializer> ByDataType = Serializers.ToDictionary(s => s.DataType);
    /// <summary>
    /// Discriminator matching is case-sensitive and uses the default string comparer. An unknown
    /// discriminator returns null from DataTypeForDiscriminator instead of throwing, so the caller
    /// decides what to do with it.
    /// </summary>
    private static readonly Dictionary<string, ISectionSerializer> ByDiscriminator = Serializers.ToDictionary(s => s.Discriminator);

    /// <summary>Serialise a pattern to its wire-ready <see cref="InstrumentSectionData"/>.</summary>
    public static InstrumentSectionData Serialize(ITrackPattern pattern)
        => ByPatternType.TryGetValue(pattern.GetType(), out var s)
            ? s.Serialize(pattern)
            : throw new InvalidOperationException($"No section serializer registered for pattern type {pattern.GetType().Name}.");

    /// <summary>Reconstruct the runtime pattern from its section data.</summary>
    public static ITrackPattern Deserialize(InstrumentSectionData data)
        => ByDataType.TryGetValue(data.GetType(), out var s)
            ? s.Deserialize(data)
            : throw new InvalidOperationException($"No section serializer registered for section data type {data.GetType().Name}.");

    /// <summary>The wire discriminator for a given section-data CLR type — what the
    /// converter writes alongside a <see cref="InstrumentSectionData"/> instance.</summary>
    public static string DiscriminatorForData(Type dataType)
        => ByDataType.TryGetValue(dataType, out var s)
            ? s.Discriminator
            : throw new InvalidOperationException($"No section serializer registered for section data type {dataType.Name}.");

    /// <summary>The section-data type registered for a wire discriminator, or null if none —
    /// the inverse of <see cref="DiscriminatorForData"/>.</summary>
    public static Type? DataTypeForDiscriminator(string discriminator)
        => ByDiscriminator.TryGetValue(discriminator, out var s) ? s.DataType : null;
}
