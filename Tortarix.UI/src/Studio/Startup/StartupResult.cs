using Tortarix.UI.Studio.Projects;

namespace Tortarix.UI.Studio.Startup;

/// <summary>How the studio's first project is chosen at start-up.</summary>
public abstract record StartupResult;

/// <summary>Open a project file (a recent one or one picked from disk).</summary>
public sealed record StartupOpenRecent(string FilePath) : StartupResult;

/// <summary>Create a project from the new-project panel's choices.</summary>
public sealed record StartupNewProject(NewProjectResult NewProject) : StartupResult;

/// <summary>Restore the crash-recovery snapshot.</summary>
public sealed record StartupRecoverProject(string RecoveryFilePath) : StartupResult;
