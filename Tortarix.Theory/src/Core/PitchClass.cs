/*
 * Twelve pitch classes; the declared order sets each one's semitone offset above C.
 */
namespace Tortarix.Theory.Core;

public enum PitchClass
{
    C, Cs, D, Ds, E, F, Fs, G, Gs, A, As, B
}
