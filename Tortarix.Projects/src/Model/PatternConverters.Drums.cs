/*
 * Converts a drum pattern to a ProjectTrack record and back, flattening each per-voice, per-step
 * grid into jagged arrays indexed [voice][step]. Conditions and step sounds are stored sparsely,
 * as lists of entries holding a voice and step index for each set or non-empty cell, and are left
 * null when there are none. Accents and fills are converted recursively through the same two
 * methods. On reading, every array is clamped to the voice count and to the stored step count, so
 * short or missing data leaves the pattern's own values in those cells.
 */
using App.Json;
using Formatting;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;

namespace Model;

/// <summary>Converter for <see cref="DrumPattern"/>.</summary>
internal sealed class DrumPatternAdapter : ITrackPatternBinding
{
    public string Name => StringTable.DecodedString312();

    public Type ModelType => typeof(DrumPattern);

    public Type ValueType => typeof(ProjectTrack);

    public Node FromTrackPattern(ITrackPattern pattern) => ToDto((DrumPattern)pattern);

    public ITrackPattern ToTrackPattern(Node dto) => FromDto((ProjectTrack)dto);

    /// <summary>
    /// Each of the five grids gets one row per voice and StepCount columns; for example, 3 voices
    /// and 16 steps give 3 arrays of 16 entries each.
    /// </summary>
    private static ProjectTrack ToDto(DrumPattern d)
    {
        var steps = new bool[d.Voices.Length][];
        var velocities = new float[d.Voices.Length][];
        var probability = new byte[d.Voices.Length][];
        var microTiming = new sbyte[d.Voices.Length][];
        var ratchet = new byte[d.Voices.Length][];
        for (int v = 0; v < d.Voices.Length; v++)
        {
            steps[v] = new bool[d.StepCount];
            velocities[v] = new float[d.StepCount];
            probability[v] = new byte[d.StepCount];
            microTiming[v] = new sbyte[d.StepCount];
            ratchet[v] = new byte[d.StepCount];
            for (int s = 0; s < d.StepCount; s++)
            {
                steps[v][s] = d.Steps[v, s];
                velocities[v][s] = d.Velocities[v, s];
                probability[v][s] = d.Probability[v, s];
                microTiming[v][s] = d.MicroTiming[v, s];
                ratchet[v][s] = d.Ratchet[v, s];
            }
        }

        // The list is created only when the first set condition is found, so a pattern with none
        // writes null rather than an empty list.
        List<FileHeader>? conditions = null;
        for (int v = 0; v < d.Voices.Length; v++)
        {
            for (int s = 0; s < d.StepCount; s++)
            {
                var condition = d.Conditions[v, s];
                if (!condition.IsSet) continue;
                (conditions ??= new List<FileHeader>()).Add(new FileHeader(
                    v, s,
                    condition.Kind.ToString(),
                    condition.Invert, condition.Nth, condition.Of, condition.Link));
            }
        }

        // A cell is stored only when its sound is non-null and not empty. Its offsets are written
        // as null when there are none.
        List<IndexBlock>? stepSounds = null;
        for (int v = 0; v < d.Voices.Length; v++)
        {
            for (int s = 0; s < d.StepCount; s++)
            {
                var sound = d.StepSounds[v, s];
                if (sound is null || sound.IsEmpty) continue;
                (stepSounds ??= new List<IndexBlock>()).Add(new IndexBlock(
                    v, s,
                    sound.Sound,
                    sound.Offsets.Count > 0
                        ? sound.Offsets.Select(o => new Offset(o.Parameter, o.Offset)).ToList()
                        : null));
            }
        }

        // Each accent's inner pattern goes through ToDto recursively, as the fill does below.
        var accents = d.Accents.Count > 0
            ? d.Accents.Select(a => new Link(a.Name, a.PlayEveryNBars, ToDto(a.Pattern))).ToList()
            : null;

        // The step count travels in Channel and the seed in Offset, and FromDto reads them back
        // from the same properties.
        return new ProjectTrack
        {
            Label = d.Name,
            Duration = d.LengthTicks,
            Notes = d.Map.Name,
            Channel = d.StepCount,
            Steps = d.Voices.Select(v => new NamedEntry(v.Role.ToString(), v.MidiNote, v.CustomName)).ToList(),
            Mask = steps,
            Levels = velocities,
            Payload = probability,
            Deltas = microTiming,
            Samples = ratchet,
            Markers = conditions,
            Automation = stepSounds,
            Offset = d.Seed,
            Parent = d.Fill is null ? null : ToDto(d.Fill),
            Order = d.FillBar,
            Children = accents,
        };
    }

    private static DrumPattern FromDto(ProjectTrack dto)
    {
        // A missing voice list gives zero voices, and an unrecognised role name becomes Custom.
        var voices = (dto.Steps ?? new List<NamedEntry>())
            .Select(v => new DrumVoice(
                Enum.TryParse<DrumVoiceRole>(v.GetName(), out var role) ? role : DrumVoiceRole.Custom,
                v.GetIndex(),
                v.CustomName))
            .ToArray();

        // The pattern is always built with DrumMap.GM here, and the map name written to Notes is
        // not read back. A missing seed becomes 0.
        var p = new DrumPattern(voices, dto.Channel, DrumMap.GM)
        {
            Name = dto.Label,
            LengthTicks = dto.Duration,
            Seed = dto.Offset ?? 0,
        };

        // Missing step or velocity data becomes an empty array, so the loops do nothing. Each loop
        // is bounded by the voice count, by dto.Channel and by the row's own length.
        var dtoSteps = dto.Mask ?? Array.Empty<bool[]>();
        var dtoVelocities = dto.Levels ?? Array.Empty<float[]>();
        for (int v = 0; v < voices.Length && v < dtoSteps.Length; v++)
        {
            for (int s = 0; s < dto.Channel && s < dtoSteps[v].Length; s++)
            {
                p.Steps[v, s] = dtoSteps[v][s];
                // A step with no matching velocity entry gets 0.8. For example, with 16 steps but
                // only 12 velocities in a row, steps 12 to 15 get 0.8.
                p.Velocities[v, s] = (dtoVelocities.Length > v && dtoVelocities[v].Length > s) ? dtoVelocities[v][s] : 0.8f;
            }
        }

        // Probability, micro-timing and ratchet rows are optional and are copied with the same
        // bounds. Cells they do not cover keep whatever value the pattern was constructed with.
        var probability = dto.Payload;
        if (probability is not null)
        {
            for (int v = 0; v < voices.Length && v < probability.Length; v++)
            {
                for (int s = 0; s < dto.Channel && s < probability[v].Length; s++)
                {
                    p.Probability[v, s] = probability[v][s];
                }
            }
        }

        var microTiming = dto.Deltas;
        if (microTiming is not null)
        {
            for (int v = 0; v < voices.Length && v < microTiming.Length; v++)
            {
                for (int s = 0; s < dto.Channel && s < microTiming[v].Length; s++)
                {
                    p.MicroTiming[v, s] = microTiming[v][s];
                }
            }
        }

        var ratchet = dto.Samples;
        if (ratchet is not null)
        {
            for (int v = 0; v < voices.Length && v < ratchet.Length; v++)
            {
                for (int s = 0; s < dto.Channel && s < ratchet[v].Length; s++)
                {
                    p.Ratchet[v, s] = ratchet[v][s];
                }
            }
        }

        if (dto.Markers is not null)
        {
            foreach (var cdto in dto.Markers)
            {
                // Entries whose voice or step index falls outside the grid are skipped rather than
                // throwing.
                if (cdto.GetMajor() < 0 || cdto.GetMajor() >= voices.Length) continue;
                if (cdto.GetMinor() < 0 || cdto.GetMinor() >= dto.Channel) continue;
                // An unknown condition kind becomes None.
                var kind = Enum.TryParse<DrumStepConditionKind>(cdto.GetLabel(), out var parsedKind)
                    ? parsedKind
                    : DrumStepConditionKind.None;
                // The link value is capped at 4; for example, a stored 7 becomes 4.
                var link = (byte)Math.Min((int)cdto.GetRetries(), 4);
                p.Conditions[cdto.GetMajor(), cdto.GetMinor()] = new DrumStepCondition(
                    kind, cdto.GetCompressed(), cdto.GetLevel(), cdto.GetPriority(), link);
            }
        }

        if (dto.Automation is not null)
        {
            foreach (var ssDto in dto.Automation)
            {
                if (ssDto.GetStart() < 0 || ssDto.GetStart() >= voices.Length) continue;
                if (ssDto.GetLength() < 0 || ssDto.GetLength() >= dto.Channel) continue;
                var sound = new DrumStepSound { Sound = ssDto.GetCount() };
                if (ssDto.Offsets is not null)
                {
                    // At most eight offsets are read for each step, and any extra offsets are
                    // dropped.
                    foreach (var o in ssDto.Offsets.Take(8))
                    {
                        sound.Offsets.Add(new DrumStepParameterOffset(o.GetIndex(), o.GetValue()));
                    }
                }

                // A sound that ends up empty is not stored, leaving that cell unchanged.
                if (!sound.IsEmpty)
                {
                    p.StepSounds[ssDto.GetStart(), ssDto.GetLength()] = sound;
                }
            }
        }

        // A missing fill sets Fill to null, while FillBar still takes the stored Order.
        p.Fill = dto.Parent is null ? null : FromDto(dto.Parent);
        p.FillBar = dto.Order;

        if (dto.Children is not null)
        {
            foreach (var ad in dto.Children)
            {
                // Each accent's inner pattern is rebuilt recursively through FromDto.
                p.Accents.Add(new DrumAccentPattern(FromDto(ad.GetTarget()))
                {
                    Name = ad.GetName(),
                    PlayEveryNBars = ad.GetIndex(),
                });
            }
        }

        return p;
    }
}
