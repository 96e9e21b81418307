namespace Tortarix.Audio.Voice;

/// <summary>
/// Something went wrong speaking to the native voice engine.
/// </summary>
public sealed class VoiceEngineException(string message) : Exception(message);
