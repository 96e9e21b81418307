/*
 * Defines the fixed rhythm skeletons and the catalogue that lists them. Each hand-written pattern
 * goes through Build, which lays its hits over a bar of 16 rests, while the four chord-plus-picks
 * variants come from ChordPlusPicks in the other half of this partial class. Static fields in this
 * file are initialized in the order they appear, so All must stay below every skeleton it lists.
 */
using System.Collections.Immutable;

namespace Tortarix.Sequencer.Guitar.Templates;

public static partial class BuiltInRhythms
{
    /// <summary>
    /// Each tuple places one hit at a step index; steps not named stay Rest, an index outside 0 to
    /// 15 throws from the builder, and when two tuples share a step the later one overwrites the
    /// earlier.
    /// </summary>
    private static RhythmSkeleton Build(
        string id,
        string name,
        (int Step, StrumDirection Dir, StepRole Role, float Vel, double Speed)[] hits,
        string description,
        StrumCategory category)
    {
        var builder = ImmutableArray.CreateBuilder<SkeletonStep>(16);
        for (var i = 0; i < 16; i++) builder.Add(SkeletonStep.Rest);
        foreach (var (step, dir, role, vel, speed) in hits)
        {
            builder[step] = new SkeletonStep(dir, role, vel) { StrumSpeed = speed };
        }
        // Uses the same 4 and 16 arguments as ChordPlusPicks, so every built-in skeleton has a
        // 16-entry step list.
        return new RhythmSkeleton(id, name, 4, 16, builder.ToImmutable())
        {
            Description = description, Category = category
        };
    }

    /// <summary>
    /// Four quarter-note hits: down strokes on steps 0 and 8, and up strokes on 4 and 12 at a lower
    /// 0.65 velocity.
    /// </summary>
    public static readonly RhythmSkeleton RockabillyBoomChicka = Build(
        id: "rockabilly-boom-chicka",
        name: "Rockabilly Boom-Chicka",
        hits:
        [
            (0,  StrumDirection.Down, StepRole.Downbeat,    0.90f, 0.5),
            (4,  StrumDirection.Up,   StepRole.Backbeat, 0.65f, 0.5),
            (8,  StrumDirection.Down, StepRole.Downbeat,    0.85f, 0.5),
            (12, StrumDirection.Up,   StepRole.Backbeat, 0.65f, 0.5),
        ],
        description: "Full strum on beats 1 & 3, treble flick on 2 & 4",
        category: StrumCategory.Basic);

    public static readonly RhythmSkeleton SimpleFourOnFloor = Build(
        id: "four-on-floor",
        name: "Simple Four-on-Floor",
        hits:
        [
            (0,  StrumDirection.Down, StepRole.Downbeat,    0.85f, 0.5),
            (4,  StrumDirection.Down, StepRole.Backbeat, 0.78f, 0.5),
            (8,  StrumDirection.Down, StepRole.Downbeat,    0.82f, 0.5),
            (12, StrumDirection.Down, StepRole.Backbeat, 0.78f, 0.5),
        ],
        description: "Full strum on every beat — good starting point for any style",
        category: StrumCategory.Basic);

    /// <summary>
    /// Hits on all eight even steps; the Downbeat steps peak at 0.95 and 0.90, Backbeat steps sit
    /// at 0.80, and Offbeats drop to 0.70 to 0.75.
    /// </summary>
    public static readonly RhythmSkeleton EurodanceEighths = Build(
        id: "eurodance-8ths",
        name: "Eurodance 8ths",
        hits:
        [
            (0,  StrumDirection.Down, StepRole.Downbeat,   0.95f, 0.5),
            (2,  StrumDirection.Down, StepRole.Offbeat, 0.75f, 0.5),
            (4,  StrumDirection.Down, StepRole.Backbeat,0.80f, 0.5),
            (6,  StrumDirection.Down, StepRole.Offbeat, 0.72f, 0.5),
            (8,  StrumDirection.Down, StepRole.Downbeat,   0.90f, 0.5),
            (10, StrumDirection.Down, StepRole.Offbeat, 0.72f, 0.5),
            (12, StrumDirection.Down, StepRole.Backbeat,0.80f, 0.5),
            (14, StrumDirection.Down, StepRole.Offbeat, 0.70f, 0.5),
        ],
        description: "All 8th notes with accents on beats 1 & 3",
        category: StrumCategory.Basic);

    /// <summary>
    /// Same eight-step grid as the eighth-note strum, but every hit has StrumSpeed 0.0, as do both
    /// arpeggio skeletons below, where the strummed patterns above use 0.5.
    /// </summary>
    public static readonly RhythmSkeleton FolkFingerpick = Build(
        id: "folk-fingerpick",
        name: "Folk Fingerpick",
        hits:
        [
            (0,  StrumDirection.Down, StepRole.Downbeat,   0.80f, 0.0),
            (2,  StrumDirection.Down, StepRole.Offbeat, 0.65f, 0.0),
            (4,  StrumDirection.Down, StepRole.Backbeat,0.75f, 0.0),
            (6,  StrumDirection.Down, StepRole.Offbeat, 0.62f, 0.0),
            (8,  StrumDirection.Down, StepRole.Downbeat,   0.78f, 0.0),
            (10, StrumDirection.Down, StepRole.Offbeat, 0.65f, 0.0),
            (12, StrumDirection.Down, StepRole.Backbeat,0.72f, 0.0),
            (14, StrumDirection.Down, StepRole.Offbeat, 0.60f, 0.0),
        ],
        description: "Thumb alternates bass strings; fingers pluck treble strings",
        category: StrumCategory.Folk);

    /// <summary>
    /// The ascending and descending skeletons share step positions and roles and differ only in a
    /// few velocities, such as step 4 at 0.75 here against 0.72 there.
    /// </summary>
    public static readonly RhythmSkeleton AscendingArpeggio = Build(
        id: "arpeggio-ascending",
        name: "Arpeggio (Ascending)",
        hits:
        [
            (0,  StrumDirection.Down, StepRole.Downbeat,   0.80f, 0.0),
            (2,  StrumDirection.Down, StepRole.Offbeat, 0.70f, 0.0),
            (4,  StrumDirection.Down, StepRole.Backbeat,0.75f, 0.0),
            (6,  StrumDirection.Down, StepRole.Offbeat, 0.68f, 0.0),
            (8,  StrumDirection.Down, StepRole.Downbeat,   0.72f, 0.0),
            (10, StrumDirection.Down, StepRole.Offbeat, 0.65f, 0.0),
            (12, StrumDirection.Down, StepRole.Backbeat,0.70f, 0.0),
            (14, StrumDirection.Down, StepRole.Offbeat, 0.68f, 0.0),
        ],
        description: "Single strings low to high — no full chord hit",
        category: StrumCategory.Arpeggio);

    public static readonly RhythmSkeleton DescendingArpeggio = Build(
        id: "arpeggio-descending",
        name: "Arpeggio (Descending)",
        hits:
        [
            (0,  StrumDirection.Down, StepRole.Downbeat,   0.80f, 0.0),
            (2,  StrumDirection.Down, StepRole.Offbeat, 0.70f, 0.0),
            (4,  StrumDirection.Down, StepRole.Backbeat,0.72f, 0.0),
            (6,  StrumDirection.Down, StepRole.Offbeat, 0.68f, 0.0),
            (8,  StrumDirection.Down, StepRole.Downbeat,   0.70f, 0.0),
            (10, StrumDirection.Down, StepRole.Offbeat, 0.65f, 0.0),
            (12, StrumDirection.Down, StepRole.Backbeat,0.72f, 0.0),
            (14, StrumDirection.Down, StepRole.Offbeat, 0.68f, 0.0),
        ],
        description: "Single strings high to low — no full chord hit",
        category: StrumCategory.Arpeggio);

    /// <summary>
    /// ChordPlusPicks(1) to (4) put the 0.90 accent on steps 0, 4, 8 and 12 respectively, and each
    /// id ends in its beat number.
    /// </summary>
    public static readonly RhythmSkeleton ChordPlusPicksBeat1 = ChordPlusPicks(1);
    public static readonly RhythmSkeleton ChordPlusPicksBeat2 = ChordPlusPicks(2);
    public static readonly RhythmSkeleton ChordPlusPicksBeat3 = ChordPlusPicks(3);
    public static readonly RhythmSkeleton ChordPlusPicksBeat4 = ChordPlusPicks(4);

    /// <summary>
    /// Lists all ten skeletons; a field declared below this line would still be unassigned when
    /// this runs, because initializers in this file run top to bottom.
    /// </summary>
    public static readonly ImmutableArray<RhythmSkeleton> All = ImmutableArray.Create(
        RockabillyBoomChicka, SimpleFourOnFloor, EurodanceEighths,
        FolkFingerpick, AscendingArpeggio, DescendingArpeggio,
        ChordPlusPicksBeat1, ChordPlusPicksBeat2, ChordPlusPicksBeat3, ChordPlusPicksBeat4);
}
