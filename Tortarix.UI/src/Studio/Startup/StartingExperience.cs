namespace Tortarix.UI.Studio.Startup;

/// <summary>
/// What the Setup step's "Where are you at with music software?" answer picks. A new
/// user gets the Notation view (simplest onboarding, but you can switch to Piano Roll
/// from the sidebar); an experienced user gets the Piano Roll (full editing surface up
/// front). The choice is a startup decision only — it never toggles live editing state.
/// </summary>
internal enum StartingExperience
{
    /// <summary>
    /// Opens the Notation view on first start.
    /// </summary>
    NewToMusicSoftware,
    /// <summary>
    /// Opens the Piano Roll.
    /// </summary>
    UsedMusicSoftware
}
