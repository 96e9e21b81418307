/*
 * Binds a named array of step values from JSON, with both members initialised so they are non-null
 * until JSON overwrites them.
 */
using System.Text.Json.Serialization;

namespace Catalog.Sync;

internal sealed class GrooveTemplate
{
    private string _name = la.Defaults.E();

    /// <summary>
    /// Starts as an empty array, so Steps is non-null when the key is missing, though an explicit
    /// JSON null still replaces it.
    /// </summary>
    private double[] _steps = [];

    [JsonPropertyName("name")]
    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    [JsonPropertyName("steps")]
    public double[] Steps
    {
        get { return _steps; }
        set { _steps = value; }
    }
}
