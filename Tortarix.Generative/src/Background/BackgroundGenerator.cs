using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Composed;
using Tortarix.Genre.Model;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Background;

/// <summary>
/// Generates the background layer of an arrangement: chord voicings that ride the song's
/// resolved macro-form (planned per section in the <see cref="ArrangementPlan"/>, when one
/// is given) and its harmony.
/// <para>
/// The global <see cref="BackgroundOptions.LowMidi"/>/<see cref="BackgroundOptions.HighMidi"/>
/// range is each layer's ceiling; within it, voices are assigned to registers by
/// <see cref="RegisterVoicing"/>, weighed against the arrangement's own layers
/// (<see cref="RegisterOccupancy"/>) and the section's tension.
/// </para>
/// <para>
/// When enabled, a section whose harmony is static is voiced as a modal drone instead,
/// and a pedal tone is added in the lowest usable register.
/// </para>
/// </summary>
public sealed class BackgroundGenerator
{
    /// <summary>
    /// The narrowest register band a layer is placed in, in semitones — chord voicings are
    /// not meaningful below this, so bands the global range cannot fit are skipped.
    /// </summary>
    private const int MinBandWidth = 11;

    private readonly BackgroundOptions _options;

    public BackgroundGenerator(BackgroundOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// Generates the background notes, ordered for the sequencer.
    /// </summary>
    public IReadOnlyList<NoteEvent> Generate(Random random)
    {
        var options = _options;
        // No chords or a non-positive length produces no background at all.
        if (options.Chords.Count == 0 || options.LengthTicks <= 0)
        {
            return Array.Empty<NoteEvent>();
        }

        var scale = options.Key.Scale;
        var occupancy = new RegisterOccupancy(options.Layers, options.LengthTicks);
        // Song-wide richness is thinned once against the other layers; planned sections recompute
        // it from their own richness.
        var density = EffectiveRichness(options.Richness, occupancy.Density);

        // Resolve the macro-form: phrase-aligned sections that cycle the song's verse/chorus
        // shape. Each section's harmonic window is the run of progression slots inside it.
        var form = FormResolver.Resolve(options.Form, options.Genre, options.LengthTicks);

        var notes = new List<NoteEvent>();
        var sectionStart = 0L;
        var sectionIndex = 0;

        foreach (var section in form)
        {
            // Form sections past the song end are ignored, and the last one is cut to the
            // remaining length.
            if (sectionStart >= options.LengthTicks)
            {
                break;
            }

            var sectionLength = Math.Min(
                section.Bars * SequencerClock.TicksPerBar,
                options.LengthTicks - sectionStart);
            if (sectionLength <= 0)
            {
                break;
            }

            var sectionEnd = sectionStart + sectionLength;
            var sectionChords = ChordsInRange(options.Chords, sectionStart, sectionEnd);

            // A section with no overlapping chord emits nothing but still advances the start and
            // the plan index.
            if (sectionChords.Count > 0)
            {
                EmitSection(
                    notes,
                    section.Role,
                    section.Bars,
                    options.Plan?.SectionAt(sectionIndex),
                    sectionChords,
                    sectionStart,
                    sectionLength,
                    scale,
                    density,
                    occupancy);
            }

            sectionStart = sectionEnd;
            sectionIndex++;
        }

        // Sections append out of time order across voices and pedals, so the list is sorted before
        // it is returned.
        notes.Sort();
        return notes;
    }

    /// <summary>
    /// Emits one section's voicing: the voices across the usable registers, or a modal
    /// drone when the section's harmony is static and the drone is enabled; plus the
    /// pedal tone when enabled.
    /// </summary>
    private void EmitSection(
        List<NoteEvent> notes,
        SectionRole role,
        int bars,
        SectionPlan? sectionPlan,
        IReadOnlyList<HarmonicSlot> sectionChords,
        long sectionStart,
        long sectionLength,
        Scale scale,
        float richness,
        RegisterOccupancy occupancy)
    {
        var options = _options;
        // If the global range is too narrow for any band, the section is silent, pedal tone
        // included.
        var bands = UsableBands();
        if (bands.Length == 0)
        {
            return;
        }

        if (options.UseModalDrone && ModalDrone.IsStatic(sectionChords, bars))
        {
            // A static harmony held across the section — the drone, not the walk, carries it.
            var body = bands[0];
            // The drone's upper layer is the next band above the lowest; with only one usable band
            // both layers share it.
            var upper = bands.FirstOrDefault(b => b > body, body);
            notes.AddRange(ModalDrone.Build(
                sectionChords,
                sectionStart,
                sectionLength,
                BandLow(body),
                BandHigh(body),
                BandLow(upper),
                BandHigh(upper),
                VelocityFor(body),
                VelocityFor(upper)));
        }
        else
        {
            // A plan's tension and richness override the role defaults and the song-wide richness
            // for that section only.
            var tension = sectionPlan?.Tension ?? TensionFor(role);
            var sectionRichness = sectionPlan is not null
                ? EffectiveRichness(sectionPlan.HarmonicRichness, occupancy.Density)
                : richness;

            foreach (var plan in RegisterVoicing.Build(tension, sectionRichness, occupancy, bands, ExtensionBias()))
            {
                notes.AddRange(BackgroundVoiceLeader.LeadBand(
                    plan,
                    sectionChords,
                    scale,
                    BandLow(plan.Band),
                    BandHigh(plan.Band),
                    VelocityFor(plan.Band)));
            }
        }

        // The pedal tone sits in the lowest usable register.
        if (options.UsePedalTones)
        {
            var pedalBand = bands[0];
            var pedal = PedalTone.Build(
                PedalTone.For(role),
                options.Key,
                sectionStart,
                sectionLength,
                BandLow(pedalBand),
                BandHigh(pedalBand),
                VelocityFor(pedalBand));

            // Pedal building may produce no note; only a produced one is added.
            if (pedal is { } note)
            {
                notes.Add(note);
            }
        }
    }

    /// <summary>
    /// The bands the usable span of the global range can hold, in ascending order, each
    /// clamped to it. Bands narrower than <see cref="MinBandWidth"/> are skipped.
    /// </summary>
    private RegisterBand[] UsableBands()
    {
        // Relies on RegisterBands.All being ascending, since callers take element 0 as the lowest
        // register.
        return RegisterBands.All
            .Where(band => BandHigh(band) - BandLow(band) >= MinBandWidth)
            .ToArray();
    }

    /// <summary>
    /// The part of <paramref name="chords"/> inside a section, clipped to its window.
    /// </summary>
    private static List<HarmonicSlot> ChordsInRange(IReadOnlyList<HarmonicSlot> chords, long start, long end)
    {
        var slots = new List<HarmonicSlot>();

        foreach (var slot in chords)
        {
            // Slots touching the window only at an edge are skipped; the rest are clipped, so a
            // slot 0–1920 over a window 960–3840 becomes 960–1920.
            if (slot.EndTick <= start || slot.StartTick >= end)
            {
                continue;
            }

            var slotStart = Math.Max(slot.StartTick, start);
            var slotEnd = Math.Min(slot.EndTick, end);

            slots.Add(new HarmonicSlot(slot.Chord, slotStart, slotEnd - slotStart));
        }

        return slots;
    }

    /// <summary>
    /// The song's baseline voice count for the bed, thinned where the arrangement's own
    /// layers are dense — density-driven entry, so a busy arrangement gives its chordal
    /// floor room and a sparse one is not over-thinned. The per-section tension is applied
    /// from there by <see cref="RegisterVoicing"/>.
    /// </summary>
    private static float EffectiveRichness(float baseRichness, float density)
    {
        // A busy arrangement asks for a thinner bed.
        var thinning = Math.Clamp(1f - density / 24f, 0.35f, 1f);
        // Out-of-range richness is clamped to 0–1 before thinning.
        return Math.Clamp(baseRichness, 0f, 1f) * thinning;
    }

    /// <summary>
    /// How developed the harmony sounds in a section of the given role — held down in calm
    /// sections, opened up towards the song's peak.
    /// </summary>
    private static float TensionFor(SectionRole role)
    {
        return role switch
        {
            SectionRole.Intro => 0.2f,
            SectionRole.Outro => 0.2f,
            SectionRole.Verse => 0.35f,
            SectionRole.Underscore => 0.4f,
            SectionRole.Bridge => 0.4f,
            SectionRole.PreChorus => 0.6f,
            SectionRole.Drop => 0.7f,
            SectionRole.Chorus => 0.8f,
            SectionRole.Breakdown => 0.9f,
            _ => 0.5f
        };
    }

    /// <summary>
    /// How far the extension taste sits from its neutral setting of 0.5 — the options'
    /// value, else the genre's, else neutral.
    /// </summary>
    private float ExtensionBias()
    {
        // Yields a value in about -0.5 to 0.5 when the inputs stay in 0–1; 0.8 gives 0.3.
        var preferred = _options.Extensions ?? _options.Genre.Chord?.ExtensionProbability ?? 0.5f;
        return preferred - 0.5f;
    }

    /// <summary>
    /// The velocity for a layer in the given register — the genre's base velocity, tempered
    /// by the register. Clamped to the 0–1 range.
    /// </summary>
    private float VelocityFor(RegisterBand band)
    {
        // Higher registers are quieter; a base velocity of 0.8 gives 0.6 in Sub and Low, about
        // 0.55 in Mid and about 0.45 in High.
        var multiplier = band switch
        {
            RegisterBand.Sub => 0.75f,
            RegisterBand.Low => 0.75f,
            RegisterBand.Mid => 0.69f,
            RegisterBand.High => 0.56f,
            _ => 0.69f
        };

        return Math.Clamp(_options.Genre.BaseVelocity * multiplier, 0f, 1f);
    }

    /// <summary>
    /// The lower edge of a register band, clamped to the global range.
    /// </summary>
    private int BandLow(RegisterBand band) => Math.Max(RegisterBands.LowMidi(band), _options.LowMidi);

    /// <summary>
    /// The upper edge of a register band, clamped to the global range.
    /// </summary>
    private int BandHigh(RegisterBand band) => Math.Min(RegisterBands.HighMidi(band), _options.HighMidi);
}
