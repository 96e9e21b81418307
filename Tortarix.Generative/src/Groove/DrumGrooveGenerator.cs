/*
 * Turns a set of options into one drum pattern per arrangement section. Generate works out the
 * form, swing and humanize amount once. It then walks the form sections in order with a tick
 * cursor, gives each a density, and hands it to BuildSectionPattern. That method fills each
 * planned voice's 16-step grid, applies backbone constraints and velocities, and may attach a fill
 * from BuildFill. The same Random is passed through every step, so the output depends on the order
 * of the calls as well as on the seed.
 */
using System.Collections.Immutable;
using Tortarix.Generative.Arrangement;
using Tortarix.Generative.Composed;
using Tortarix.Generative.Genres;
using Tortarix.Genre.Model;
using Tortarix.Sequencer;
using Tortarix.Sequencer.Drums;

namespace Tortarix.Generative.Groove;

/// <summary>
/// Produces a drum part per arrangement section: each voice laid down on a
/// step grid at the section's density, velocities humanized from the
/// genre's groove template, and a fill added to sections longer than a bar.
/// </summary>
public sealed class DrumGrooveGenerator
{
    /// <summary>
    /// One bar is split into 16 cells; the step-copy loop and the fill's run starting at cell 8
    /// both rely on this count.
    /// </summary>
    private const int StepsPerBar = 16;

    private readonly DrumGrooveOptions _options;

    public DrumGrooveGenerator(DrumGrooveOptions options)
    {
        _options = options;
    }

    public DrumGrooveResult Generate(Random random)
    {
        var length = _options.LengthTicks;
        if (length <= 0)
        {
            // A non-positive length returns no sections and a swing of 0, before the genre or form
            // are read.
            return new DrumGrooveResult([], 0);
        }

        var genre = _options.Genre;
        var style = MainGenreGrooveStyle.For(genre.MainGenre);
        // Only the first groove template is used; with none, null is passed on to the velocity
        // steps.
        var template = genre.GrooveTemplates.IsDefaultOrEmpty ? null : genre.GrooveTemplates[0];

        // Swing comes from the explicit option first, then the plan's ratio, then the genre ratio
        // plus the style tendency, clamped to 0..1; for example, a genre ratio of 0.1 with a
        // tendency of 0.05 gives 0.15.
        var swing = Math.Clamp(_options.Swing ?? _options.Plan?.SwingRatio ?? (genre.SwingRatio + style.SwingTendency), 0f, 1f);
        // Without an explicit value, the genre's humanize (0.5 if unset) is scaled by 0.15, so the
        // default is 0.075; the result is clamped to 0..0.3.
        var humanize = Math.Clamp(_options.HumanizeVelocity ?? ((genre.Humanize ?? 0.5f) * 0.15f), 0f, 0.3f);

        var form = FormResolver.Resolve(_options.Form, genre, length);
        var voicePlans = VoicePlan.ForStyle(style);
        var voices = BuildVoices(style);
        var directionField = new OnsetField(_options.Layers.DirectionNotes, length);

        var sections = ImmutableArray.CreateBuilder<SectionGroove>();
        var cursor = 0L;
        var sectionIndex = 0;
        foreach (var section in form)
        {
            // Form sections past the requested length are dropped.
            if (cursor >= length)
            {
                break;
            }

            // The last section is cut to the remaining ticks: a 10-bar length over three 4-bar
            // sections yields 4, 4 and 2 bars.
            var sectionLength = Math.Min(section.Bars * SequencerClock.TicksPerBar, length - cursor);
            // A section with zero or negative bars ends the walk, so no later section is emitted
            // either.
            if (sectionLength <= 0)
            {
                break;
            }

            // The plan's density for this section, or else the role's envelope, is scaled by the
            // style's base density and the options multiplier, then clamped to 0..1.2.
            var density = Math.Clamp((_options.Plan?.SectionAt(sectionIndex)?.Density
                                      ?? DensityEnvelope.ForSection(section.Role))
                                     * style.BaseDensity * _options.Density, 0f, 1.2f);
            var pattern = BuildSectionPattern(voices, voicePlans, style, template,
                density, humanize, sectionLength, random, directionField);
            sections.Add(new SectionGroove(section.Role, cursor, sectionLength, pattern));
            cursor += sectionLength;
            // sectionIndex counts emitted sections and is the index used to look up the plan's
            // section.
            sectionIndex++;
        }

        return new DrumGrooveResult(sections.ToImmutable(), swing);
    }

    private DrumPattern BuildSectionPattern(DrumVoice[] voices, ImmutableArray<VoicePlan> plans,
        MainGenreGrooveStyle style, GroovePattern? template, float density, float humanize,
        long sectionLength, Random random, OnsetField melodyField)
    {
        // Each pattern gets its own copy of the voice array, so sections do not share one array.
        var pattern = new DrumPattern((DrumVoice[])voices.Clone(), StepsPerBar, _options.Map)
        {
            Name = "Groove",
            LengthTicks = sectionLength,
        };

        foreach (var plan in plans)
        {
            // Planned roles that the style has no voice for are skipped.
            var index = IndexOf(pattern, plan.Role);
            if (index < 0)
            {
                continue;
            }

            // The melody's rhythm steers the drum grid it writes over.
            var steps = GrooveGrid.Sample(plan.Seed, density, random, melodyField, null, 0f);
            for (var s = 0; s < StepsPerBar; s++)
            {
                pattern.Steps[index, s] = steps[s];
            }
        }

        // Velocities are applied after the backbone constraints, so they are set on the grid as
        // the constraints left it.
        GrooveConstraints.Apply(pattern, style.Backbone, random);
        GrooveVelocity.Apply(pattern, template, humanize, random);

        // A fill is built only for sections longer than one bar, so a one-bar section or one
        // clipped to a bar or less gets none.
        if (_options.IncludeFill && sectionLength > SequencerClock.TicksPerBar)
        {
            pattern.Fill = BuildFill(voices, template, humanize, random);
        }

        return pattern;
    }

    /// <summary>
    /// The turnaround fill: kick and hat on the downbeat, then a snare run
    /// over the closing half of the bar.
    /// </summary>
    private DrumPattern BuildFill(DrumVoice[] voices, GroovePattern? template, float humanize, Random random)
    {
        var pattern = new DrumPattern((DrumVoice[])voices.Clone(), StepsPerBar, _options.Map) { Name = "Fill" };
        var kick = IndexOf(pattern, DrumVoiceRole.Kick);
        var snare = IndexOf(pattern, DrumVoiceRole.Snare);
        var hat = IndexOf(pattern, DrumVoiceRole.HiHatClosed);

        if (kick >= 0)
        {
            pattern.Steps[kick, 0] = true;
        }

        if (hat >= 0)
        {
            pattern.Steps[hat, 0] = true;
        }

        // Snare roll across the second half of the bar.
        if (snare >= 0)
        {
            for (var s = 8; s < StepsPerBar; s++)
            {
                pattern.Steps[snare, s] = true;
            }
        }

        // Velocities are applied before the crescendo so that the loop below overwrites the snare
        // cells.
        GrooveVelocity.Apply(pattern, template, humanize, random);

        // Crescendo across the snare roll.
        if (snare >= 0)
        {
            for (var s = 8; s < StepsPerBar; s++)
            {
                // The velocity ramps linearly from 0.55 at cell 8 to 1.0 at cell 15; cell 11 gets
                // about 0.74.
                pattern.Velocities[snare, s] = Math.Clamp(0.55f + 0.45f * ((s - 8) / 7f), 0.2f, 1f);
            }
        }

        return pattern;
    }

    private DrumVoice[] BuildVoices(MainGenreGrooveStyle style)
    {
        var voices = new DrumVoice[style.Voices.Length];
        for (var i = 0; i < style.Voices.Length; i++)
        {
            var role = style.Voices[i];
            // Each voice takes its note from the options' drum map, in the style's voice order.
            voices[i] = new DrumVoice(role, _options.Map.NoteFor(role));
        }

        return voices;
    }

    /// <summary>
    /// Returns the first voice with the role, or -1, which every caller treats as absent and skips.
    /// </summary>
    private static int IndexOf(DrumPattern pattern, DrumVoiceRole role)
    {
        for (var i = 0; i < pattern.Voices.Length; i++)
        {
            if (pattern.Voices[i].Role == role)
            {
                return i;
            }
        }

        return -1;
    }
}

/// <summary>
/// Init-only settings for one generation; in Generate, the nullable overrides fall back to plan and
/// genre values.
/// </summary>
public sealed record DrumGrooveOptions
{
    public required long LengthTicks { get; init; }
    public GenreProfile Genre { get; init; } = GenreProfile.Neutral;
    public ImmutableArray<FormSection> Form { get; init; } = [];
    /// <summary>The form's music: density per section and swing; null asks
    /// the profile and genre only.</summary>
    public ArrangementPlan? Plan { get; init; }

    /// <summary>The other layers, whose direction notes steer the groove's onsets.</summary>
    public LayerContext Layers { get; init; } = LayerContext.Empty;

    /// <summary>
    /// Multiplies every section's density before the 0..1.2 clamp.
    /// </summary>
    public float Density { get; init; } = 1f;
    public float? Swing { get; init; }
    public float? HumanizeVelocity { get; init; }
    public bool IncludeFill { get; init; } = true;
    public DrumMap Map { get; init; } = DrumMap.GM;
}

/// <param name="SwingRatio">Effective swing ratio 0..1.</param>
public sealed record DrumGrooveResult(
    ImmutableArray<SectionGroove> Sections,
    float SwingRatio);

/// <summary>One arrangement section's drum part, pattern local to the section.</summary>
public sealed record SectionGroove(
    SectionRole Role,
    long StartTick,
    long LengthTicks,
    DrumPattern Pattern);
