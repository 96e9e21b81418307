namespace Tortarix.Sequencer.Model;

/// <summary>Type-safe key for an extensible persisted track property.</summary>
public sealed class TrackPropertyKey<T>
{
    /// <summary>
    /// The name is the persisted identity; two keys with the same name but different types would
    /// describe the same stored setting.
    /// </summary>
    public TrackPropertyKey(string name) => Name = name;

    public string Name { get; }

    /// <summary>
    /// Returns the persisted name, so logs and debug views show it.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Well-known <see cref="TrackProperties"/> keys.</summary>
public static class TrackProperties
{
    /// <summary>Articulation family of the track's instrument.</summary>
    public static readonly TrackPropertyKey<ArticulationFamily> ArticulationFamily = new("articulation-family");

    /// <summary>Sidechain: id of the track whose audio output drives this track's input device.</summary>
    public static readonly TrackPropertyKey<string> SidechainSource = new("sidechain-source");

    /// <summary>Id of the track that triggers this track's sidekick drum.</summary>
    public static readonly TrackPropertyKey<string> SidekickDrumTriggerSource = new("sidekick-drum-trigger-source");

    /// <summary>Generated MIDI-transform routing: id of the synthesiser or sampler track whose instrument performs this transform track's MIDI.</summary>
    public static readonly TrackPropertyKey<string> GeneratedMidiDestination = new("generated-midi-destination");
}
