/*
 * Binds a melody preset from JSON: a nested MelodyRules object, a tension curve array and a
 * typical phrase length, all left null when their keys are absent.
 */
using System.Text.Json.Serialization;
using Catalog.Sync;

namespace App.ArticulationMapping;

internal sealed class MelodyPreset : PresetBase
{
    private MelodyRules _melody;

    /// <summary>
    /// Nothing here fixes the curve's length or range; it holds whatever numbers the JSON array
    /// lists.
    /// </summary>
    private double[] _phraseTensionCurve;

    private int? _typicalPhraseLengthBars;

    [JsonPropertyName("melody")]
    public MelodyRules Melody
    {
        get { return _melody; }
        set { _melody = value; }
    }

    [JsonPropertyName("phraseTensionCurve")]
    public double[] PhraseTensionCurve
    {
        get { return _phraseTensionCurve; }
        set { _phraseTensionCurve = value; }
    }

    [JsonPropertyName("typicalPhraseLengthBars")]
    public int? TypicalPhraseLengthBars
    {
        get { return _typicalPhraseLengthBars; }
        set { _typicalPhraseLengthBars = value; }
    }
}
