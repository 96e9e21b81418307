namespace Tortarix.UI.Harmony.Arrangement;

/// <summary>The default level of each layer's main control (0.0–1.0), as the arrange options state them.</summary>
internal static class Levels
{
    /// <summary>Melody freedom within the chord.</summary>
    public const float Melody = 0.7f;

    /// <summary>Bass onset rate.</summary>
    public const float Bass = 1f;

    /// <summary>Chord-comping rate.</summary>
    public const float Groove = 1f;

    /// <summary>Background pad richness.</summary>
    public const float Background = 0.6f;
}
