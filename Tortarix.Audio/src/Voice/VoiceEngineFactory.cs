using Tortarix.Core;
using Tortarix.Native;
using Tortarix.Sequencer.Model;

namespace Tortarix.Audio.Voice;

/// <summary>
/// Creates <see cref="IVoiceEngine"/> instances without the caller needing to know which engine it
/// gets, or how that engine loads a possibly missing native library.
///
/// <para>The factory is where the fallback decision lives: on a machine without the <c>vokiwi</c>
/// library for its platform it hands back a <see cref="StubVoiceEngine"/> rather than an engine whose
/// first call throws <see cref="DllNotFoundException"/>. Callers ask <see cref="IsEngineAvailable"/>
/// when the distinction matters (an editor greying out its tuning controls), and otherwise get an
/// object that satisfies the contract and renders unchanged takes.</para>
/// </summary>
public interface IVoiceEngineFactory
{
    /// <summary>
    /// Whether a real engine can be created on this machine. Probed at most once and remembered, so
    /// repeated calls to <see cref="Create"/> do not re-probe the library.
    /// </summary>
    bool IsEngineAvailable { get; }

    /// <returns>
    /// A real <see cref="NativeVoiceEngine"/> when the library is present, otherwise a
    /// <see cref="StubVoiceEngine"/>. Never throws for a missing library — the failure is logged
    /// and the fallback returned, because every production caller's correct response to "no engine" is
    /// "play the original take", not "show an error".
    /// </returns>
    IVoiceEngine Create();
}

/// <summary>
/// The production factory. Everything that wants an <see cref="IVoiceEngine"/> in the shipping build
/// goes through here, so the decision of whether a given machine has native voice tuning is made in one
/// place rather than re-probed by each consumer.
/// </summary>
public sealed class VoiceEngineFactory : IVoiceEngineFactory
{
    private bool? _available;

    /// <summary>
    /// The probe runs only on the first read. Create can later set the value to false, which
    /// disables native creation for the rest of this factory's life.
    /// </summary>
    public bool IsEngineAvailable => _available ??= Probe();

    public IVoiceEngine Create()
    {
        if (!IsEngineAvailable)
        {
            return new StubVoiceEngine();
        }

        try
        {
            return new NativeVoiceEngine();
        }
        catch (Exception ex)
        {
            // The probe said the library was there, yet construction failed. Record it once, stop
            // offering tuning on this machine, and give the caller something that will play.
            Logger.Error($"Voice engine unavailable, falling back to pass-through: {ex.Message}");
            // Once a construction has failed, no further attempt is made; later calls return the
            // stub straight away.
            _available = false;
            return new StubVoiceEngine();
        }
    }

    private static bool Probe()
    {
        try
        {
            // The probe builds a real engine and disposes of it at once, so a library that loads
            // but fails to initialise also counts as unavailable.
            using var probe = new NativeVoiceEngine();
            return true;
        }
        catch (DllNotFoundException)
        {
            Logger.Error("Vokiwi library not found — voice tracks will play back untuned.");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error($"Vokiwi library could not be initialised — voice tracks will play back untuned: {ex.Message}");
            return false;
        }
    }
}
