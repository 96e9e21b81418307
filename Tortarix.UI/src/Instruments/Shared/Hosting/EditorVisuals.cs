using Tortarix.UI.Instruments.Piano;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// The visual state the melodic editors share: which of the note grid's overlays show (the
/// melody tint, the genre's density range, the scale focus, the note effects). The piano roll
/// keeps them, and each editor the host binds takes them over, so switching tracks keeps the
/// overlays the user chose.
/// </summary>
internal sealed class EditorVisuals
{
    private readonly PianoEditor _piano;
    private readonly TheoryPanel _theory;

    public EditorVisuals(PianoEditor piano, TheoryPanel theory)
    {
        _piano = piano;
        _theory = theory;
        var grid = piano.NoteGrid;
        ShowMelodyTint = grid.ShowMelodyTint;
        ShowDensityRange = grid.ShowDensityRange;
        ScaleFocusMode = grid.ScaleFocusMode;
        ShowEffects = grid.ShowEffects;
    }

    public bool ShowMelodyTint { get; set; }
    public bool ShowDensityRange { get; set; }
    public bool ScaleFocusMode { get; set; }
    public bool ShowEffects { get; set; }

    /// <summary>The melodic editor the host has bound; null while another editor is active.</summary>
    public IMelodicEditor? Active { get; set; }

    /// <summary>Puts the overlay flags on the piano roll's grid and the bound editor's, and redraws them.</summary>
    public void Apply()
    {
        ApplyTo(_piano.NoteGrid);
        if (Active is MelodicEditorBase editor && !ReferenceEquals(editor, _piano))
            ApplyTo(editor.Grid.NoteGrid);
        Refresh();
    }

    /// <summary>Redraws what the overlays and the recommendations colour: the editors and the flow pad.</summary>
    public void Refresh()
    {
        _piano.RefreshAll();
        if (Active is { } active && !ReferenceEquals(active, _piano)) active.RefreshAll();
        _theory.FlowChordPad.InvalidateVisual();
    }

    private void ApplyTo(NoteGrid grid)
    {
        grid.ShowMelodyTint = ShowMelodyTint;
        grid.ShowDensityRange = ShowDensityRange;
        grid.ScaleFocusMode = ScaleFocusMode;
        grid.ShowEffects = ShowEffects;
    }
}
