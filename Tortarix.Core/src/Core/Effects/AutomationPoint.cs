/*
 * One automation value at a tick; Mode defaults to Linear.
 */
namespace Tortarix.Core.Effects;

public readonly record struct AutomationPoint(
    long Tick,
    float Value,
    InterpolationMode Mode = InterpolationMode.Linear);
