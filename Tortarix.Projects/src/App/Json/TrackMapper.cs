/*
 * Converts a sequencer Track into a flat TrackRecord and rebuilds a Track from one. CreateRecord
 * flattens the track's derivation into separate layer, drum and generation fields, encodes plugin
 * state as Base64 and writes empty collections as null. CreateTrack reverses this: it fills
 * defaults for missing or unparsable values, then after construction restores config, effect
 * chain, effect order, plugin state, CC overrides and the property bag. CreateDerivation rebuilds
 * a single derivation from the flattened fields.
 */
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;

namespace App.Json;

/// <summary>Converts between live tracks and their serializable records.</summary>
internal static class TrackMapper
{
    public static TrackRecord CreateRecord(Track track, Dictionary<string, TrackParameter> parameters)
    {
        string? layerSource = null;
        int layerOffset = 0;
        string? drumSource = null;
        string? drumRole = null;
        string? generationSource = null;
        string? recipeId = null;
        string? script = null;
        int seed = 0;

        // At most one case matches, and the other kinds' fields keep their null or zero defaults;
        // a track with no derivation, or any other kind, writes none of them.
        switch (track.Derivation)
        {
            case LayerDerivation layer:
                layerSource = layer.SourceTrackId;
                layerOffset = layer.SemitoneOffset;
                break;
            case DrumPieceDerivation drum:
                drumSource = drum.SourceTrackId;
                drumRole = drum.Role.ToString();
                break;
            case GeneratedDerivation generated:
                generationSource = generated.SourceTrackId;
                recipeId = generated.RecipeId;
                script = generated.Script;
                seed = generated.Seed;
                break;
        }

        var pluginState = track.PluginState;
        var effectOrder = track.EffectOrder;
        var ccOverrides = track.CcOverrides.AsDictionary;

        // Plugin state that is null or zero-length is stored as null, CC overrides are copied into
        // a new dictionary, and an empty parameter set is stored as null.
        return new TrackRecord
        {
            Name = track.Name,
            PluginName = track.PluginName,
            InstrumentId = track.InstrumentId,
            Volume = track.Volume,
            Mute = track.Muted,
            Solo = track.Solo,
            Type = track.Type.ToString(),
            Id = track.Id,
            Config = ConfigMapper.Convert(track.Config),
            Effects = EffectChainMapper.ToDto(track.EffectStore.Chain),
            GeneratedPluginState = pluginState is { Length: > 0 }
                ? Convert.ToBase64String(pluginState)
                : null,
            Octave = track.Octave,
            AutoEffectOrder = track.AutoEffectOrder,
            EffectOrder = effectOrder?.Select(slot => (int)slot).ToList(),
            GhostNoteSourceTrackId = track.GhostNoteSourceTrackId,
            CcMappings = ccOverrides is { Count: > 0 }
                ? new Dictionary<int, float>(ccOverrides)
                : null,
            Parameters = parameters.Count > 0 ? parameters : null,
            DefaultArticulation = track.DefaultArticulation?.ToString(),
            Properties = TrackPropertyMapper.ReadProperties(track),
            LayerSource = layerSource,
            LayerOffset = layerOffset,
            Pan = track.Pan,
            DrumSource = drumSource,
            DrumRole = drumRole,
            GenerationSource = generationSource,
            RecipeId = recipeId,
            Script = script,
            Seed = seed
        };
    }

    public static Track CreateTrack(TrackRecord record)
    {
        // Type text that does not parse, including null, becomes default(TrackType).
        var type = Enum.TryParse<TrackType>(record.Type, out var parsed) ? parsed : default;

        // A missing id gets a fresh GUID, and a missing octave defaults to 4.
        var track = new Track(record.Name)
        {
            Id = record.Id ?? Guid.NewGuid().ToString(),
            PluginName = record.PluginName,
            InstrumentId = record.InstrumentId,
            Volume = record.Volume,
            Pan = record.Pan,
            Muted = record.Mute,
            Solo = record.Solo,
            Type = type,
            Octave = record.Octave ?? 4,
            GhostNoteSourceTrackId = record.GhostNoteSourceTrackId,
            Derivation = CreateDerivation(record),
            DefaultArticulation = ParameterMapper.ParseArticulation(record.DefaultArticulation)
        };

        track.SetConfig(ConfigMapper.Convert(record.Config));
        EffectChainMapper.Apply(record.Effects, track.EffectStore.Chain);
        track.AutoEffectOrder = record.AutoEffectOrder;

        // Stored slot numbers that are not defined in AudioEffectSlot are dropped, so a list
        // holding one unknown value keeps only its defined entries; a null or empty list leaves
        // the track's own order in place.
        if (record.EffectOrder is { Count: > 0 })
        {
            track.EffectOrder = record.EffectOrder
                .Where(slot => Enum.IsDefined(typeof(AudioEffectSlot), slot))
                .Select(slot => (AudioEffectSlot)slot)
                .ToList();
        }

        // Convert.FromBase64String throws FormatException on malformed text, so a bad string stops
        // the load here.
        if (record.GeneratedPluginState is not null)
            track.PluginState = Convert.FromBase64String(record.GeneratedPluginState);

        if (record.CcMappings is { Count: > 0 })
            track.CcOverrides.Load(record.CcMappings);

        TrackPropertyMapper.ApplyProperties(track, record.Properties);
        return track;
    }

    /// <summary>
    /// Checks layer, then drum, then generated, and the first one with a source id wins; a drum
    /// source whose role does not parse falls through to the generated check, and with no source at
    /// all the track gets no derivation.
    /// </summary>
    private static TrackDerivation? CreateDerivation(TrackRecord record)
    {
        if (record.LayerSource is not null)
            return new LayerDerivation(record.LayerSource, record.LayerOffset);

        if (record.DrumSource is not null
            && Enum.TryParse<DrumVoiceRole>(record.DrumRole, out var role))
        {
            return new DrumPieceDerivation(record.DrumSource, role);
        }

        if (record.GenerationSource is not null)
            return new GeneratedDerivation(record.GenerationSource, record.RecipeId, record.Script, record.Seed);

        return null;
    }
}
