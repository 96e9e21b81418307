namespace Tortarix.UI.Studio.Updates;

/// <summary>Published when the update feed offers a newer version.</summary>
public sealed record AppUpdateAvailableMessage;
