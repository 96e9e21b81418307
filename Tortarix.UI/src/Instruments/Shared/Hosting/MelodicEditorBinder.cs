using Tortarix.Generative.Grading;
using Tortarix.Sequencer.Model;

namespace Tortarix.UI.Instruments.Shared.Hosting;

/// <summary>
/// The cross-cutting wiring onto the active melodic editor: its LIVE toggle goes to the effects
/// coordinator, its note edits and draw length to the recommendations, its key presses to the
/// reroll, its inserts from the flow pad, its overlays from the shared visuals. Binding another
/// editor moves every subscription to it.
/// </summary>
internal sealed class MelodicEditorBinder
{
    private readonly EffectsCoordinator _effects;
    private readonly LockOnClickController _lockOnClick;
    private readonly RecommendationCoordinator _recommendation;
    private readonly RerollController _reroll;
    private readonly EditorVisuals _visuals;
    private readonly TheoryPanel _theory;

    public MelodicEditorBinder(
        EffectsCoordinator effects,
        LockOnClickController lockOnClick,
        RecommendationCoordinator recommendation,
        RerollController reroll,
        EditorVisuals visuals,
        TheoryPanel theory)
    {
        _effects = effects;
        _lockOnClick = lockOnClick;
        _recommendation = recommendation;
        _reroll = reroll;
        _visuals = visuals;
        _theory = theory;
    }

    /// <summary>The bound editor; null while the host shows a non-melodic editor.</summary>
    public IMelodicEditor? Active { get; private set; }

    public void Bind(IMelodicEditor editor)
    {
        Unbind();
        Active = editor;
        editor.EffectsToggled += _effects.OnEffectsToggled;
        editor.DrawDurationChanged += OnDrawDurationChanged;
        editor.NoteAdded += OnNoteAdded;
        editor.NoteRemoved += OnNoteRemoved;
        editor.NoteModified += OnNoteModified;
        editor.GradeChanged += OnGradeChanged;
        _effects.Editor = editor;
        _reroll.Editor = editor;
        _theory.ActiveEditor = editor;
        _visuals.Active = editor;
        _lockOnClick.OnEditorActivated(editor as MelodicEditorBase);
        _visuals.Apply();
        _effects.SyncToggle();
    }

    public void Unbind()
    {
        if (Active is not { } editor) return;
        editor.EffectsToggled -= _effects.OnEffectsToggled;
        editor.DrawDurationChanged -= OnDrawDurationChanged;
        editor.NoteAdded -= OnNoteAdded;
        editor.NoteRemoved -= OnNoteRemoved;
        editor.NoteModified -= OnNoteModified;
        editor.GradeChanged -= OnGradeChanged;
        _effects.Editor = null;
        _reroll.Editor = null;
        _theory.ActiveEditor = null;
        _visuals.Active = null;
        Active = null;
    }

    private void OnDrawDurationChanged(long duration) => _recommendation.UpdateSuggestedDuration();

    private void OnNoteAdded(NoteEvent note) => _recommendation.OnNoteAdded(note);

    private void OnNoteRemoved(NoteEvent note) => _recommendation.UpdateFlowPadContext();

    private void OnNoteModified(NoteEvent before, NoteEvent after) => _recommendation.UpdateFlowPadContext();

    /// <summary>A new grade recolours the notes and what the ratings show.</summary>
    private void OnGradeChanged(SectionGrade? grade) => _visuals.Refresh();
}
