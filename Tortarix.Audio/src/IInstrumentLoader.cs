using Tortarix.Core.Instruments;
using Tortarix.Sequencer.Model;
using Tortarix.Audio.KiwiSynth;
using Tortarix.Audio.Drums;

namespace Tortarix.Audio;

/// <summary>
/// Owns the lifecycle of the instruments a project's tracks name — loading an instrument onto its
/// track, restoring and capturing its state, showing its editor, removing it. Callers work in terms
/// of tracks and instruments, so the loader can be swapped for a test double.
/// </summary>
public interface IInstrumentLoader
{
    /// <summary>
    /// Activate takes the library to resolve the track's instrument. Load takes an instrument that
    /// has already been resolved.
    /// </summary>
    void Activate(Track track, IInstrumentLibrary library);
    void CapturePluginStates(IReadOnlyList<Track> tracks);
    void CaptureKiwipulseKits(IReadOnlyList<Track> tracks);
    string GetCurrentProgramName(Track track);
    bool RestorePluginState(Track track, byte[] state);
    void ClosePluginUI(Track track);
    /// <summary>
    /// Values are normalized. SetParameterValue takes a normalized value, so reads and writes share
    /// that scale.
    /// </summary>
    float GetParameterValue(Track track, int paramIndex);
    bool HasEditableUI(Track track);
    EditorSize GetPreferredEditorSize(Track track);
    void Load(Track track, InstrumentInfo instrument);
    void SetParameterValue(Track track, int paramIndex, float normalizedValue);
    void SetDrumMacro(Track track, int midiNote, DrumMacro macro, float normalizedValue);
    /// <summary>
    /// An ownerHwnd of 0 passes no owner window.
    /// </summary>
    void ShowPluginUI(Track track, nint ownerHwnd = 0);
    void PumpEditorIdle(Track track);
    void Unload(Track track);
}
