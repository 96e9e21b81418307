namespace Tortarix.Generative.Background;

/// <summary>
/// Which role of the current chord a background voice is asked to land on.
/// </summary>
public enum ChordToneRole
{
    /// <summary>
    /// Listed in stacking order, from the root upward.
    /// </summary>
    Root,
    Third,
    Fifth,
    Seventh,
    Ninth,
    Thirteenth
}
