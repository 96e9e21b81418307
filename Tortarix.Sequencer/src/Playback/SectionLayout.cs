namespace Tortarix.Sequencer.Playback;

/// <summary>
/// A section's initial tick span from an active-arrangement snapshot read at <see cref="Sequencer.Play"/>. Only the
/// initial arrangement is mapped for jumps; a loop jump uses the loaded width (an explicit limitation). Plain data so
/// <see cref="ProjectPatternSource"/> stays project-free.
/// </summary>
public readonly record struct SectionLayout(string Id, long StartTick, long LengthTicks);
