/*
 * Defines the JSON shape of a genre description as plain data classes that System.Text.Json fills
 * through public setters, each bound to a fixed lower-camel key by JsonPropertyName. StyleTemplate
 * ties the most together: it holds a GenerationParameters block, a MelodyProfile, CatalogReference
 * entries and untyped pattern presets. EnsemblePresets groups InstrumentPreset arrays, while the
 * transition, voice-leading and scale classes stand alone. No class holds logic or validation, so
 * range checks and fallbacks for missing values fall to whoever reads them. A key absent from the
 * JSON leaves the field's initializer in place, but an explicit JSON null overwrites it.
 */
namespace GenreFileSchema
{
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Tortarix.Core;
    /// <summary>
    /// Holds a two-level lookup, read as matrix[outerKey][innerKey] to get an int. The outer map
    /// stays null when "matrix" is absent, and an inner map is null only where the JSON gives null
    /// for it.
    /// </summary>
    internal sealed class ChordTransitionProfile
    {
        private Dictionary<string, Dictionary<string, int>> _transitionMatrix;

        private string _style;

        [System.Text.Json.Serialization.JsonPropertyName("matrix")]
        public Dictionary<string, Dictionary<string, int>> TransitionMatrix { get => _transitionMatrix; set => _transitionMatrix = value; }

        [System.Text.Json.Serialization.JsonPropertyName("style")]
        public string Style { get => _style; set => _style = value; }
    }

    /// <summary>
    /// Every field is a nullable double, so a key left out reads as null rather than 0. This lets
    /// callers tell "not set" apart from an explicit zero. No range is enforced on any value.
    /// </summary>
    internal sealed class GenerationParameters
    {
        private double? _baseVelocity;
        private double? _humanize;
        private double? _noteDensity;
        private double? _restProbability;
        private double? _temperature;
        private double? _velocityVariation;

        [System.Text.Json.Serialization.JsonPropertyName("baseVelocity")]
        public double? BaseVelocity { get => _baseVelocity; set => _baseVelocity = value; }

        [System.Text.Json.Serialization.JsonPropertyName("humanize")]
        public double? Humanize { get => _humanize; set => _humanize = value; }

        [System.Text.Json.Serialization.JsonPropertyName("noteDensity")]
        public double? NoteDensity { get => _noteDensity; set => _noteDensity = value; }

        [System.Text.Json.Serialization.JsonPropertyName("restProbability")]
        public double? RestProbability { get => _restProbability; set => _restProbability = value; }

        [System.Text.Json.Serialization.JsonPropertyName("temperature")]
        public double? Temperature { get => _temperature; set => _temperature = value; }

        [System.Text.Json.Serialization.JsonPropertyName("velocityVariation")]
        public double? VelocityVariation { get => _velocityVariation; set => _velocityVariation = value; }
    }

    /// <summary>
    /// Both arrays stay null when their keys are missing, but an empty JSON array yields a
    /// zero-length array, so readers must handle both cases.
    /// </summary>
    internal sealed class EnsemblePresets
    {
        private InstrumentPreset[] _signature;
        private InstrumentPreset[] _typical;

        [System.Text.Json.Serialization.JsonPropertyName("signature")]
        public InstrumentPreset[] Signature { get => _signature; set => _signature = value; }

        [System.Text.Json.Serialization.JsonPropertyName("typical")]
        public InstrumentPreset[] Typical { get => _typical; set => _typical = value; }
    }

    internal sealed class InstrumentPreset
    {
        /// <summary>
        /// Starts from the shared StringTable entry rather than null, so a preset whose JSON omits
        /// "name" still carries that value. An explicit "name": null replaces it with null.
        /// </summary>
        private string _name = Strings.StringTable.GetString004();
        private string _description;
        private DrumKit? _drumKit;
        /// <summary>
        /// Nullable, so an instrument without a program number reads as null instead of program 0.
        /// </summary>
        private int? _generalMidiProgram;
        /// <summary>
        /// Trait values are float, while the other numeric fields in this file are double.
        /// </summary>
        private Dictionary<string, float> _traitPresets;
        private double? _weight;

        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get => _description; set => _description = value; }

        [System.Text.Json.Serialization.JsonPropertyName("drumKit")]
        public DrumKit? DrumKit { get => _drumKit; set => _drumKit = value; }

        [System.Text.Json.Serialization.JsonPropertyName("generalMidiProgram")]
        public int? GeneralMidiProgram { get => _generalMidiProgram; set => _generalMidiProgram = value; }

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get => _name; set => _name = value; }

        [System.Text.Json.Serialization.JsonPropertyName("traitPresets")]
        public Dictionary<string, float> TraitPresets { get => _traitPresets; set => _traitPresets = value; }

        [System.Text.Json.Serialization.JsonPropertyName("weight")]
        public double? Weight { get => _weight; set => _weight = value; }
    }

    /// <summary>
    /// Maps each string key to an int array, and the keys are compared exactly as written in the
    /// JSON. A table whose key is absent is null, not empty.
    /// </summary>
    internal sealed class VoiceTransitionTable
    {
        private Dictionary<string, int[]> _goodTransitions;
        private Dictionary<string, int[]> _neutralTransitions;

        [System.Text.Json.Serialization.JsonPropertyName("goodTransitions")]
        public Dictionary<string, int[]> GoodTransitions { get => _goodTransitions; set => _goodTransitions = value; }

        [System.Text.Json.Serialization.JsonPropertyName("neutralTransitions")]
        public Dictionary<string, int[]> NeutralTransitions { get => _neutralTransitions; set => _neutralTransitions = value; }
    }

    /// <summary>
    /// The booleans are nullable too, so a missing flag reads as null rather than false. The motion
    /// preferences and the note are free strings whose content is not checked.
    /// </summary>
    internal sealed class VoiceLeadingRules
    {
        private bool? _innerVoiceIndependence;
        private string _note;
        private double? _parallelMotionTolerance;
        private bool? _preferCommonTones;
        private string _preferredBassMotion;
        private string _preferredSopranoMotion;

        [System.Text.Json.Serialization.JsonPropertyName("innerVoiceIndependence")]
        public bool? InnerVoiceIndependence { get => _innerVoiceIndependence; set => _innerVoiceIndependence = value; }

        [System.Text.Json.Serialization.JsonPropertyName("note")]
        public string Note { get => _note; set => _note = value; }

        [System.Text.Json.Serialization.JsonPropertyName("parallelMotionTolerance")]
        public double? ParallelMotionTolerance { get => _parallelMotionTolerance; set => _parallelMotionTolerance = value; }

        [System.Text.Json.Serialization.JsonPropertyName("preferCommonTones")]
        public bool? PreferCommonTones { get => _preferCommonTones; set => _preferCommonTones = value; }

        [System.Text.Json.Serialization.JsonPropertyName("preferredBassMotion")]
        public string PreferredBassMotion { get => _preferredBassMotion; set => _preferredBassMotion = value; }

        [System.Text.Json.Serialization.JsonPropertyName("preferredSopranoMotion")]
        public string PreferredSopranoMotion { get => _preferredSopranoMotion; set => _preferredSopranoMotion = value; }
    }

    /// <summary>
    /// Name follows the same StringTable default as the other name fields.
    /// </summary>
    internal sealed class ScaleDefinition
    {
        private string _name = Strings.StringTable.GetString004();
        /// <summary>
        /// Defaults to the shared empty array, so a scale without "steps" has Length 0 instead of
        /// null. An explicit null in the JSON still sets null.
        /// </summary>
        private double[] _steps = System.Array.Empty<double>();

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get => _name; set => _name = value; }

        [System.Text.Json.Serialization.JsonPropertyName("steps")]
        public double[] Steps { get => _steps; set => _steps = value; }
    }

    internal sealed class StyleTemplate
    {
        /// <summary>
        /// These four non-nullable fields keep their initializer values (0.5, 0.5, 0.6 and 8) when
        /// their keys are missing. A JSON null for any of them makes System.Text.Json throw,
        /// because null cannot become a double or an int.
        /// </summary>
        private double _energyLevel = .5;
        private double _importance = .5;
        private double _melodicDensity = 6e-1;
        private string _name = Strings.StringTable.GetString004();
        private int _typicalBars = 8;
        /// <summary>
        /// The fields from here on have no initializer, so a missing key leaves null. The nested
        /// generators and melody objects are built only when their keys are present.
        /// </summary>
        private CatalogReference[] _catalogRefs;
        private double? _chordToNoteRatio;
        private GenerationParameters _generators;
        private double? _harmonicRhythm;
        /// <summary>
        /// Typed as object[], so System.Text.Json stores each element as a JsonElement. Callers
        /// have to inspect its ValueKind before reading it.
        /// </summary>
        private object[] _patternPresets;
        private MelodyProfile _melody;
        /// <summary>
        /// Left null when absent; no length or sum is required of the weights.
        /// </summary>
        private double[] _rhythmWeights;

        [System.Text.Json.Serialization.JsonPropertyName("catalogRefs")]
        public CatalogReference[] CatalogRefs { get => _catalogRefs; set => _catalogRefs = value; }

        [System.Text.Json.Serialization.JsonPropertyName("chordToNoteRatio")]
        public double? ChordToNoteRatio { get => _chordToNoteRatio; set => _chordToNoteRatio = value; }

        [System.Text.Json.Serialization.JsonPropertyName("energyLevel")]
        public double EnergyLevel { get => _energyLevel; set => _energyLevel = value; }

        [System.Text.Json.Serialization.JsonPropertyName("generators")]
        public GenerationParameters Generators { get => _generators; set => _generators = value; }

        [System.Text.Json.Serialization.JsonPropertyName("harmonicRhythm")]
        public double? HarmonicRhythm { get => _harmonicRhythm; set => _harmonicRhythm = value; }

        [System.Text.Json.Serialization.JsonPropertyName("importance")]
        public double Importance { get => _importance; set => _importance = value; }

        [System.Text.Json.Serialization.JsonPropertyName("patternPresets")]
        public object[] PatternPresets { get => _patternPresets; set => _patternPresets = value; }

        [System.Text.Json.Serialization.JsonPropertyName("melodicDensity")]
        public double MelodicDensity { get => _melodicDensity; set => _melodicDensity = value; }

        [System.Text.Json.Serialization.JsonPropertyName("melody")]
        public MelodyProfile Melody { get => _melody; set => _melody = value; }

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get => _name; set => _name = value; }

        [System.Text.Json.Serialization.JsonPropertyName("rhythmWeights")]
        public double[] RhythmWeights { get => _rhythmWeights; set => _rhythmWeights = value; }

        [System.Text.Json.Serialization.JsonPropertyName("typicalBars")]
        public int TypicalBars { get => _typicalBars; set => _typicalBars = value; }
    }

    /// <summary>
    /// All three keys fall back to the same StringTable entry. When that value is read back, a
    /// reference that omitted a key cannot be told apart from one that set it to that value.
    /// </summary>
    internal sealed class CatalogReference
    {
        private string _category = Strings.StringTable.GetString004();
        private string _id = Strings.StringTable.GetString004();
        private string _type = Strings.StringTable.GetString004();

        [System.Text.Json.Serialization.JsonPropertyName("category")]
        public string Category { get => _category; set => _category = value; }

        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value; }

        [System.Text.Json.Serialization.JsonPropertyName("type")]
        public string Type { get => _type; set => _type = value; }
    }

    internal sealed class NamedImage
    {
        /// <summary>
        /// The picture URL and name have no default and stay null when absent.
        /// </summary>
        private string _pictureUrl;
        private string _name;

        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get => _id; set => _id = value; }

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get => _name; set => _name = value; }

        [System.Text.Json.Serialization.JsonPropertyName("pictureUrl")]
        public string PictureUrl { get => _pictureUrl; set => _pictureUrl = value; }

        /// <summary>
        /// The backing field for "id" is declared after the properties, but its initializer still
        /// runs at construction, before any setter is called. A missing "id" therefore keeps the
        /// StringTable value.
        /// </summary>
        private string _id = Strings.StringTable.GetString004();
    }
}
