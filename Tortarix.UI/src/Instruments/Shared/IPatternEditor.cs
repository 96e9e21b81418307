namespace Tortarix.UI.Instruments.Shared;

/// <summary>
/// Base contract for a widget the touch controller can target.
/// </summary>
internal interface IPatternEditor
{
    /// <summary>Put the editor's keyboard focus on its drawing surface.</summary>
    void FocusEditor();

    /// <summary>Tick to start a generation pass at — the selection's left edge when a selection exists, otherwise from the cursor.</summary>
    long GetFromTick();

    /// <summary>Tick to stop a generation pass at — the selection's right edge when a selection exists, otherwise zero (extend to the pattern end).</summary>
    long GetStopAtTick();
}
