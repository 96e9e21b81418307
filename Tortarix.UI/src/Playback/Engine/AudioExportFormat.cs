namespace Tortarix.UI.Playback.Engine;

/// <summary>Offline export file format. Mp3 uses the LAME encoder (libmp3lame) at 256k CBR; Wav writes the rendered float32 stereo as 16-bit PCM.</summary>
internal enum AudioExportFormat { Mp3, Wav }
