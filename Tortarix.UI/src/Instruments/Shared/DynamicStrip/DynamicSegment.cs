using Tortarix.Sequencer.Wind;

namespace Tortarix.UI.Instruments.Shared.DynamicStrip;

/// <summary>One stretch of a pattern with its own dynamics, as the dynamic strip draws and edits it.</summary>
internal sealed record DynamicSegment(int Index, long StartTick, long EndTick, DynamicEnvelope Dynamics, bool HasNotes);
