using Tortarix.Projects;

namespace Tortarix.UI.Core.Services;

/// <summary>The arrangement view in use (section grid or free-form timeline), announced on change.</summary>
public sealed class ArrangementModeService(ArrangementMode mode)
{
    private ArrangementMode _mode = mode;

    public event Action<ArrangementMode>? ModeChanged;

    public ArrangementMode Mode
    {
        get => _mode;
        set
        {
            if (_mode == value) return;
            _mode = value;
            ModeChanged?.Invoke(value);
        }
    }
}
