namespace Tortarix.Sequencer.Drums;

/// <summary>
/// Position inside an extended drum row.
/// </summary>
public readonly record struct DrumPassContext(int RowPass, int TransportBar, int TotalBars);
