/*
 * Binds a groove preset's template list and rhythm weights from JSON on top of the PresetBase
 * fields; both arrays stay null when their keys are absent, and nothing here ties their lengths
 * together.
 */
using System.Text.Json.Serialization;
using Catalog.Sync;

namespace App.ArticulationMapping;

internal sealed class GroovePreset : PresetBase
{
    private GrooveTemplate[] _grooveTemplates;

    private double[] _rhythmWeights;

    [JsonPropertyName("grooveTemplates")]
    public GrooveTemplate[] GrooveTemplates
    {
        get { return _grooveTemplates; }
        set { _grooveTemplates = value; }
    }

    [JsonPropertyName("rhythmWeights")]
    public double[] RhythmWeights
    {
        get { return _rhythmWeights; }
        set { _rhythmWeights = value; }
    }
}
