using Tortarix.Generative.Scripting;

namespace Tortarix.Generative.Generated;

/// <summary>
/// A recipe backed by a user-authored mini-language script (see
/// <see cref="Scripting.GeneratorScript"/>). Compilation happens lazily on the first
/// <see cref="Generate"/> call and is cached; <see cref="LastError"/> carries a human-readable
/// reason when the script failed to parse or run.
/// </summary>
public sealed class ScriptRecipe : IGeneratedTrackRecipe
{
    private readonly string _source;
    private GeneratorScript? _compiled;

    /// <summary>Initializes a new instance with a custom identity, for named built-in recipes.</summary>
    public ScriptRecipe(string id, string displayName, string description, string source)
    {
        Id = id;
        DisplayName = displayName;
        Description = description;
        _source = source;
    }

    /// <summary>Initializes a new instance with the generic custom-script identity.</summary>
    public ScriptRecipe(string source)
        : this("script:custom", "Custom script", "A custom generated-track script.", source)
    {
    }

    /// <inheritdoc />
    public string Id { get; }

    /// <inheritdoc />
    public string DisplayName { get; }

    /// <inheritdoc />
    public string Description { get; }

    /// <summary>The source text of the script.</summary>
    public string Source => _source;

    /// <summary>The last compile or run error, or <see langword="null"/> if the last run succeeded.</summary>
    public string? LastError { get; private set; }

    /// <inheritdoc />
    public GeneratedTrackResult Generate(GeneratedTrackContext context)
    {
        try
        {
            // The parsed script is cached on first success, so later calls only run it; a source
            // that fails to parse is re-parsed on every call because the cache stays null.
            _compiled ??= GeneratorScript.Parse(_source);
            var run = _compiled.Run(context);
            // Cleared only after a successful run, so LastError always reflects the most recent
            // call.
            LastError = null;
            return new GeneratedTrackResult(run.Notes, run.Muted);
        }
        catch (ScriptException ex)
        {
            // Only ScriptException is caught; any other exception escapes to the caller and leaves
            // LastError as it was.
            LastError = ex.Message;
            // A failed script yields an empty, unmuted result rather than throwing, so the track
            // simply goes silent.
            return GeneratedTrackResult.Empty;
        }
    }
}
