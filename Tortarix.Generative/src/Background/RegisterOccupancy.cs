using Tortarix.Generative.Arrangement;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Background;

/// <summary>
/// Where the direction/movement tracks already sit. Read by the background layer so
/// it yields the register those tracks own instead of doubling it.
/// </summary>
public sealed class RegisterOccupancy
{
    /// <summary>A band holding more than this many foreground notes per bar reads as spoken for.</summary>
    private const float CrowdedNotesPerBar = 2f;

    private readonly Dictionary<RegisterBand, float> _foregroundPerBar = new();

    public RegisterOccupancy(LayerContext layers, long lengthTicks)
    {
        // Lengths under one bar count as one bar so short clips do not inflate per-bar rates.
        float bars = lengthTicks > 0L ? (float)lengthTicks / SequencerClock.TicksPerBar : 1f;
        if (bars < 1f)
        {
            bars = 1f;
        }

        foreach (RegisterBand band in RegisterBands.All)
        {
            _foregroundPerBar[band] = 0f;
        }

        Count(layers.DirectionNotes, bars);
        Count(layers.MovementNotes, bars);

        // Percussion adds to Density but not to any band, since its onsets carry no register.
        Density = (layers.DirectionNotes.Count + layers.MovementNotes.Count + layers.PercussionOnsets.Count) / bars;
    }

    /// <summary>Total events per bar across the three dense layers.</summary>
    public float Density { get; }

    public bool IsCrowded(RegisterBand band) =>
        _foregroundPerBar.TryGetValue(band, out float perBar) && perBar > CrowdedNotesPerBar;

    private void Count(IReadOnlyList<NoteEvent> notes, float bars)
    {
        foreach (NoteEvent note in notes)
        {
            // Each note adds its share of one per bar, so a band's value is its average notes per
            // bar.
            _foregroundPerBar[RegisterBands.Of(note.MidiNote)] += 1f / bars;
        }
    }
}
