using Tortarix.Generative.Contour;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Core.Controls;

namespace Tortarix.UI.Instruments.Contour;

/// <summary>
/// The contour being drawn over the piano roll: control points sorted by time (time and pitch
/// both 0–1), the selected point (-1 for none), and the live preview the generator wrote.
/// </summary>
internal sealed class ContourCanvasViewModel : ViewModelBase
{
    private List<ContourPoint> _points = [];
    private int _selectedIndex = -1;
    private string? _activeGenerationId;
    private IReadOnlyList<NoteEvent>? _previewNotes;

    public IReadOnlyList<ContourPoint> Points => _points;
    public bool HasPoints => _points.Count > 0;
    public int SelectedIndex { get => _selectedIndex; set => Set(ref _selectedIndex, value); }

    /// <summary>The id the preview notes carry in the pattern; null while nothing is previewed.</summary>
    public string? ActiveGenerationId { get => _activeGenerationId; set => Set(ref _activeGenerationId, value); }

    public IReadOnlyList<NoteEvent>? PreviewNotes { get => _previewNotes; set => Set(ref _previewNotes, value); }

    /// <summary>Inserts the point in time order.</summary>
    public void AddPoint(ContourPoint point)
    {
        int index = _points.FindIndex(p => p.Time > point.Time);
        _points.Insert(index < 0 ? _points.Count : index, point);
        PointsChanged();
    }

    public void DeletePoint(int index)
    {
        if (index < 0 || index >= _points.Count) return;
        _points.RemoveAt(index);
        if (SelectedIndex == index) SelectedIndex = -1;
        else if (SelectedIndex > index) SelectedIndex--;
        PointsChanged();
    }

    /// <summary>Moves a point; the list stays in time order and the selection follows the point.</summary>
    public void MovePoint(int index, ContourPoint point)
    {
        if (index < 0 || index >= _points.Count) return;
        _points.RemoveAt(index);
        int insertAt = _points.FindIndex(p => p.Time > point.Time);
        if (insertAt < 0) insertAt = _points.Count;
        _points.Insert(insertAt, point);
        SelectedIndex = insertAt;
        PointsChanged();
    }

    public void Clear()
    {
        _points.Clear();
        SelectedIndex = -1;
        PointsChanged();
    }

    public void LoadPreset(ContourPreset preset)
    {
        _points = [.. ContourPresets.Create(preset).Points];
        SelectedIndex = -1;
        PointsChanged();
    }

    public PhraseContour BuildContour() => new(_points);

    private void PointsChanged()
    {
        OnPropertyChanged(nameof(Points));
        OnPropertyChanged(nameof(HasPoints));
    }
}
