/*
 * Bundles the inputs for a MIDI export: section layouts, tracks and tempo, which every initializer
 * must set, plus an optional key and an ExportAll flag.
 */
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.Theory.Scales;

namespace Tortarix.Sequencer.Midi;

public sealed class MidiExportOptions
{
    public required IReadOnlyList<SectionLayout> Sections { get; init; }
    public required IReadOnlyList<Track> Tracks { get; init; }
    public required double Bpm { get; init; }
    public MusicalKey? Key { get; init; }
    public bool ExportAll { get; init; }
}
