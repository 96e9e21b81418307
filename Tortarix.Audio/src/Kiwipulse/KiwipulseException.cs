namespace Tortarix.Audio.Kiwipulse;

/// <summary>
/// Something went wrong speaking to the native Kiwipulse library.
/// </summary>
public sealed class KiwipulseException(string message) : Exception(message);
