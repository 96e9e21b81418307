/*
 * Selects how PianoArticulationProfile converts a pattern event's offset into ticks.
 */
namespace Tortarix.Sequencer.Piano;
public enum TimingMode
{
    SectionFraction,
    RelativeBeat,
    AbsoluteMs
}
