using System.Collections.Immutable;
using Tortarix.Generative.Genres;
using Tortarix.Genre.Model;
using Tortarix.Theory.Scales;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;

namespace Tortarix.Generative.Composed;

/// <summary>
/// Erzeugt eine <see cref="HarmonicSlot"/>-Sequenz für die gegebene Tonart
/// und Länge. Das Verfahren ist zweistufig: erst eine Rollensequenz via
/// <see cref="RoleStateMachine"/>, dann RoleRealizer: je Rolle das
/// Material ziehen.
/// </summary>
public sealed class HarmonyGenerator
{
    private readonly HarmonyOptions _options;

    /// <summary>
    /// Nimmt die unveränderlichen Generierungsoptionen.
    /// </summary>
    public HarmonyGenerator(HarmonyOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Erzeugt die Harmonik-Sequenz.
    /// </summary>
    public ImmutableArray<HarmonicSlot> Generate(System.Random random)
    {
        var lengthTicks = _options.LengthTicks;
        if (lengthTicks <= 0)
        {
            return ImmutableArray<HarmonicSlot>.Empty;
        }

        var key = _options.Key;
        var genre = _options.Genre;
        var form = FormResolver.Resolve(_options.Form, genre, lengthTicks);
        var mainChord = MainGenreChordStyle.For(genre.MainGenre);

        // Harmonic Rhythm in Ticks, höchstens ein Takt pro Slot.
        var slotTicks = ResolveSlotTicks(genre);

        var slots = ImmutableArray.CreateBuilder<HarmonicSlot>();
        var position = 0L;

        foreach (var section in form)
        {
            if (position >= lengthTicks)
            {
                break;
            }

            // The final section is cut to the remaining length, so the slots never run past
            // LengthTicks.
            var sectionTicks = Math.Min(section.Bars * SequencerClock.TicksPerBar, lengthTicks - position);
            if (sectionTicks <= 0)
            {
                break;
            }

            // Anzahl Slots in dieser Section: aufgerundet, damit auch ein
            // angebrochener Rest am Sektionsende einen Slot bekommt.
            var slotCount = (int)Math.Max(1, (sectionTicks + slotTicks - 1) / slotTicks);
            // Integer division can leave a few ticks uncovered, e.g. 2500 ticks at 1000 per slot
            // gives 3 slots of 833, leaving 1 tick. Position still advances by the full section,
            // so the next section starts on time.
            var perSlotTicks = sectionTicks / slotCount;

            // Each section walks separately, so every section closes on its own cadence.
            var walk = RoleStateMachine.Walk(
                slotCount,
                mainChord.CadenceStyle,
                _options.TauHarmony,
                random);

            var sectionSlots = RoleRealizer.Realize(
                walk,
                key,
                genre,
                position,
                perSlotTicks,
                _options.TauHarmony,
                random);

            slots.AddRange(sectionSlots);
            position += sectionTicks;
        }

        return slots.ToImmutable();
    }

    private static long ResolveSlotTicks(GenreProfile genre)
    {
        // Ticks = Harmonic Rhythm * 480, Default 4; nach oben auf
        // TicksPerBar begrenzt.
        var rhythmBars = genre.HarmonicRhythm ?? 4f;
        // With the default 4 this gives 4 × 480 = 1920 ticks before the bar cap.
        var ticks = (long)(rhythmBars * 480f);
        // A zero or negative rhythm falls back to one bar, which keeps the slot-count division in
        // Generate from dividing by zero.
        return ticks > 0
            ? Math.Min(ticks, SequencerClock.TicksPerBar)
            : SequencerClock.TicksPerBar;
    }
}
