/*
 * Saves and loads drum patterns under "Drums". The 2D per-voice, per-step grids (hits, velocity,
 * probability, micro-timing, ratchet) are written as jagged arrays. Conditions and step sounds are
 * stored sparsely, as lists of only the cells that are set. Fill and accent patterns recurse
 * through the same ToDto and FromDto. Loading clips every grid to the overlap of stored and
 * pattern size, drops out-of-range sparse entries and falls back on unknown enum names.
 */
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization;

internal sealed class DrumSectionSerializer : ISectionSerializer
{
    /// <summary>
    /// PatternType and DataType name the model and record types that the casts in Serialize and
    /// Deserialize expect.
    /// </summary>
    public string Discriminator => "Drums";
    public Type PatternType => typeof(DrumPattern);
    public Type DataType    => typeof(DrumsSectionData);

    public InstrumentSectionData Serialize(ITrackPattern pattern) => ToDto((DrumPattern)pattern);

    public ITrackPattern Deserialize(InstrumentSectionData data) => FromDto((DrumsSectionData)data);

    // ---- DTO conversions ----

    private static DrumsSectionData ToDto(DrumPattern dp)
    {
        // One jagged row per voice, each StepCount long; for example, 4 voices and 16 steps give
        // five arrays of 4 rows of 16 cells.
        var steps = new bool[dp.Voices.Length][]; var vels = new float[dp.Voices.Length][];
        var prob = new byte[dp.Voices.Length][]; var mt = new sbyte[dp.Voices.Length][]; var rb = new byte[dp.Voices.Length][];
        for (int v = 0; v < dp.Voices.Length; v++)
        {
            steps[v] = new bool[dp.StepCount]; vels[v] = new float[dp.StepCount];
            prob[v] = new byte[dp.StepCount]; mt[v] = new sbyte[dp.StepCount]; rb[v] = new byte[dp.StepCount];
            for (int s = 0; s < dp.StepCount; s++)
            { steps[v][s] = dp.Steps[v, s]; vels[v][s] = dp.Velocities[v, s];
              prob[v][s] = dp.Probability[v, s]; mt[v][s] = dp.MicroTiming[v, s]; rb[v][s] = dp.Ratchet[v, s]; }
        }
        // Stays null until the first set condition, so a pattern with no conditions writes null
        // instead of an empty list; sounds and accents use the same rule.
        var conditions = (List<DrumConditionDto>?)null;
        for (int v = 0; v < dp.Voices.Length; v++)
            for (int s = 0; s < dp.StepCount; s++)
            {
                var c = dp.Conditions[v, s];
                if (!c.IsSet) continue;
                (conditions ??= new()).Add(new DrumConditionDto(v, s, c.Kind.ToString(), c.Invert, c.Nth, c.Of, c.Link));
            }
        var sounds = (List<DrumStepSoundDto>?)null;
        for (int v = 0; v < dp.Voices.Length; v++)
            for (int s = 0; s < dp.StepCount; s++)
            {
                var ss = dp.StepSounds[v, s];
                // Null or empty step sounds are skipped, which matches the loader discarding empty
                // sounds.
                if (ss is null || ss.IsEmpty) continue;
                (sounds ??= new()).Add(new DrumStepSoundDto(
                    v, s, ss.Sound,
                    ss.Offsets.Count > 0 ? ss.Offsets.Select(o => new DrumStepOffsetDto(o.Parameter, o.Offset)).ToList() : null));
            }
        var accents = dp.Accents.Count > 0 ? dp.Accents.Select(a =>
            new DrumAccentSectionDto(a.Name, a.PlayEveryNBars, ToDto(a.Pattern))).ToList() : null;
        return new DrumsSectionData
        {
            Name = dp.Name, LengthTicks = dp.LengthTicks, MapName = dp.Map.Name, StepCount = dp.StepCount,
            Voices = dp.Voices.Select(vd => new DrumVoiceDto(vd.Role.ToString(), vd.MidiNote, vd.CustomName)).ToList(),
            Steps = steps, Velocities = vels,
            Probability = prob, MicroTiming = mt, Ratchet = rb, Conditions = conditions,
            StepSounds = sounds, Seed = dp.Seed,
            Fill = dp.Fill is null ? null : ToDto(dp.Fill), FillBar = dp.FillBar, Accents = accents,
        };
    }

    private static DrumPattern FromDto(DrumsSectionData dd)
    {
        // Voices with an unknown role name become Percussion but keep their MIDI note and name.
        var voices = (dd.Voices ?? new()).Select(vd =>
            new DrumVoice(Enum.TryParse<DrumVoiceRole>(vd.Role, out var r) ? r : DrumVoiceRole.Percussion,
                          vd.MidiNote, vd.CustomName)).ToArray();
        // The map is always GM on load because the stored MapName is not read here, and a missing
        // seed becomes 0.
        var dp = new DrumPattern(voices, dd.StepCount, DrumMap.GM) { Name = dd.Name, LengthTicks = dd.LengthTicks, Seed = dd.Seed ?? 0 };
        var steps = dd.Steps ?? Array.Empty<bool[]>();
        var vels  = dd.Velocities ?? Array.Empty<float[]>();
        // Bounds are the smallest of the voice count, the stored rows and StepCount, so stored
        // extras are ignored and missing cells keep pattern defaults; for example, 16 stored steps
        // with StepCount 8 read only steps 0 to 7.
        for (int v = 0; v < voices.Length && v < steps.Length; v++)
            for (int s = 0; s < dd.StepCount && s < steps[v].Length; s++)
            { dp.Steps[v, s] = steps[v][s]; dp.Velocities[v, s] = vels.Length > v && vels[v].Length > s ? vels[v][s] : 0.8f; }
        // Optional grids: an absent one leaves the pattern defaults, and a present one is clipped
        // the same way as the steps.
        if (dd.Probability is { } dbP) for (int v = 0; v < voices.Length && v < dbP.Length; v++) for (int s = 0; s < dd.StepCount && s < dbP[v].Length; s++) dp.Probability[v, s] = dbP[v][s];
        if (dd.MicroTiming is { } dbM) for (int v = 0; v < voices.Length && v < dbM.Length; v++) for (int s = 0; s < dd.StepCount && s < dbM[v].Length; s++) dp.MicroTiming[v, s] = dbM[v][s];
        if (dd.Ratchet is { } dbR) for (int v = 0; v < voices.Length && v < dbR.Length; v++) for (int s = 0; s < dd.StepCount && s < dbR[v].Length; s++) dp.Ratchet[v, s] = dbR[v][s];
        // Entries outside the voice or step range are dropped, unknown kinds become Always, and
        // Link is capped at 4, so a stored 7 loads as 4.
        if (dd.Conditions is { } dbC)
            foreach (var c in dbC)
                if (c.Voice >= 0 && c.Voice < voices.Length && c.Step >= 0 && c.Step < dd.StepCount)
                    dp.Conditions[c.Voice, c.Step] = new DrumStepCondition(
                        Enum.TryParse<DrumStepConditionKind>(c.Kind, out var kind) ? kind : DrumStepConditionKind.Always,
                        c.Invert, c.Nth, c.Of, Math.Min(c.Link, (byte)4));
        if (dd.StepSounds is { } dsb)
            foreach (var ss in dsb)
                if (ss.Voice >= 0 && ss.Voice < voices.Length && ss.Step >= 0 && ss.Step < dd.StepCount)
                {
                    var s = new DrumStepSound { Sound = ss.Sound };
                    // At most the first eight offsets per step are kept.
                    if (ss.Offsets is not null) foreach (var o in ss.Offsets.Take(8)) s.Offsets.Add(new DrumStepParameterOffset(o.Parameter, o.Offset));
                    // A sound that ends up empty is not stored, so the cell keeps its default.
                    if (!s.IsEmpty) dp.StepSounds[ss.Voice, ss.Step] = s;
                }
        dp.Fill = dd.Fill is null ? null : FromDto(dd.Fill);
        dp.FillBar = dd.FillBar;
        if (dd.Accents is { } accents)
            foreach (var a in accents)
                dp.Accents.Add(new DrumAccentPattern(FromDto(a.Pattern)) { Name = a.Name, PlayEveryNBars = a.PlayEveryNBars });
        return dp;
    }
}
