namespace Tortarix.Core;

/// <summary>
/// Maps a profile id to its JSON text.
/// </summary>
public interface IProfileJsonResolver
{
    /// <summary>Returns the profile JSON for <paramref name="profileId"/>.</summary>
    string Resolve(string profileId);
}
