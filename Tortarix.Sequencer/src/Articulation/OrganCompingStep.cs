namespace Tortarix.Sequencer.Articulation;

/// <summary>One cell in the organ comping grid.</summary>
public readonly record struct OrganCompingStep(OrganStepAction Action, double Velocity);
