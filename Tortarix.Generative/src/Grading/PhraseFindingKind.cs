/*
 * Three phrase-level findings: weak apex, unrecovered leap, weak cadence.
 */
namespace Tortarix.Generative.Grading;

public enum PhraseFindingKind
{
    WeakApex,
    UnrecoveredLeap,
    WeakCadence,
}
