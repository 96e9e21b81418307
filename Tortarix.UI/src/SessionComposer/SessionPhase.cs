namespace Tortarix.UI.SessionComposer;

/// <summary>Where in the flow SessionComposer's step model the singing/playing is reset to.</summary>
internal enum SessionPhase { Setup, Play }
