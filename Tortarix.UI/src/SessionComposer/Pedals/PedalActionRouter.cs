namespace Tortarix.UI.SessionComposer.Pedals;

/// <summary>
/// Turns footswitch changes into the session's jobs for the current <see cref="PedalMode"/>:
/// recording actions on each press, or the sustain controller held and released with the pedal.
/// </summary>
internal sealed class PedalActionRouter : IDisposable
{
    private const byte SustainController = 64;

    private readonly IPedalInputSource _source;

    public PedalActionRouter(IPedalInputSource source)
    {
        _source = source;
        _source.PedalChanged += OnPedalChanged;
    }

    public PedalMode Mode { get; set; }

    public event Action<RecordingPedalAction>? RecordingAction;

    /// <summary>Controller number and value to send to the instrument.</summary>
    public event Action<byte, byte>? ArticulationAction;

    public void Dispose() => _source.PedalChanged -= OnPedalChanged;

    private void OnPedalChanged(int pedal, bool pressed)
    {
        if (Mode == PedalMode.Articulation)
        {
            ArticulationAction?.Invoke(SustainController, pressed ? (byte)127 : (byte)0);
            return;
        }
        if (!pressed) return;
        // Chosen mapping (the tree names none): the first footswitch, the only one of a single
        // pedal, punches in and out; a second undoes the last take; a third restarts the loop.
        RecordingAction?.Invoke(pedal switch
        {
            2 => RecordingPedalAction.UndoLastTake,
            3 => RecordingPedalAction.Restart,
            _ => RecordingPedalAction.PunchInOut,
        });
    }
}
