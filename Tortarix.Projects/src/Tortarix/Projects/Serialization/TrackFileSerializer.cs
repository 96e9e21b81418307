/*
 * Maps a Track to its file record and back. ToDto flattens the track's typed derivation into
 * separate provenance fields, encodes plugin state as Base64 and drops empty collections to null.
 * ToTrack reverses this: it falls back to defaults for absent or unrecognized values and rebuilds
 * the derivation through BuildDerivation. The caller supplies the section placement map, and
 * nested config, effect and property data go to their own serializers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tortarix.Core.Effects;
using Tortarix.Projects.Serialization.Instruments;
using Tortarix.Projects.Serialization.TrackSections;
using Tortarix.Sequencer.Drums;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization;

/// <summary>
/// Converts between <see cref="Track"/> and <see cref="TrackFileDto"/>, including plugin state encoding.
/// </summary>
internal static class TrackFileSerializer
{
    /// <summary>
    /// Returns a new DTO. An empty placementMap is written as null Sections rather than as an empty
    /// map.
    /// </summary>
    public static TrackFileDto ToDto(Track t, Dictionary<string, TrackSectionDto> placementMap)
    {
        // Write the provenance fields of the derivation variant the track carries.
        string? layerSourceTrackId = null, drumPieceSourceTrackId = null, drumPieceRole = null;
        string? generatorSourceTrackId = null, generatorRecipeId = null, generatorScript = null;
        int layerSemitoneOffset = 0;
        int generatorSeed = 0;
        // A track with no derivation, or an unmatched variant, leaves every provenance field null
        // and the offset and seed at zero.
        switch (t.Derivation)
        {
            case LayerDerivation layer:
                layerSourceTrackId = layer.SourceTrackId;
                layerSemitoneOffset = layer.SemitoneOffset;
                break;
            case DrumPieceDerivation piece:
                drumPieceSourceTrackId = piece.SourceTrackId;
                // The role is stored by enum name so that BuildDerivation can parse it back with
                // Enum.TryParse.
                drumPieceRole = piece.Role.ToString();
                break;
            case GeneratedDerivation gen:
                generatorSourceTrackId = gen.SourceTrackId;
                generatorRecipeId = gen.RecipeId;
                generatorScript = gen.Script;
                generatorSeed = gen.Seed;
                break;
        }

        // Empty plugin state and empty CC overrides become null. Non-empty CC overrides are copied
        // into a new dictionary, and effect slots are stored as their integer values.
        return new TrackFileDto
        {
            Name = t.Name,
            PluginName = t.PluginName,
            InstrumentId = t.InstrumentId,
            Volume = t.Volume,
            Muted = t.Muted,
            Solo = t.Solo,
            Type = t.Type.ToString(),
            Id = t.Id,
            Instrument = TrackConfigSerializerRegistry.Serialize(t.Config),
            Effects = EffectSerializer.SerializeChain(t.EffectStore.Chain),
            PluginState = t.PluginState is { Length: > 0 }
                ? Convert.ToBase64String(t.PluginState)
                : null,
            Octave = t.Octave,
            AutoEffectOrder = t.AutoEffectOrder,
            EffectOrder = t.EffectOrder?.Select(static s => (int)s).ToList(),
            GhostNoteSourceTrackId = t.GhostNoteSourceTrackId,
            CcOverrides = t.CcOverrides.AsDictionary is { Count: > 0 } ccOverrides
                ? new Dictionary<int, float>(ccOverrides)
                : null,
            Sections = placementMap.Count > 0 ? placementMap : null,
            DefaultArticulation = t.DefaultArticulation?.ToString(),
            Properties = TrackPropertiesSerializer.Save(t),
            // Derivation provenance, one Track variant each
            LayerSourceTrackId = layerSourceTrackId,
            LayerSemitoneOffset = layerSemitoneOffset,
            Pan = t.Pan,
            DrumPieceSourceTrackId = drumPieceSourceTrackId,
            DrumPieceRole = drumPieceRole,
            SourceTrackId = generatorSourceTrackId,
            GeneratorRecipeId = generatorRecipeId,
            GeneratorScript = generatorScript,
            GenerationSeed = generatorSeed
        };
    }

    public static Track ToTrack(TrackFileDto tf)
    {
        // A missing or unrecognized type string falls back to Melodic instead of failing the load.
        TrackType type = Enum.TryParse<TrackType>(tf.Type, out var parsed) ? parsed : TrackType.Melodic;

        // A file without an Id gets a fresh GUID string, and a missing Octave becomes 4.
        var track = new Track(tf.Name)
        {
            Id = tf.Id ?? Guid.NewGuid().ToString(),
            PluginName = tf.PluginName,
            InstrumentId = tf.InstrumentId,
            Volume = tf.Volume,
            Pan = tf.Pan,
            Muted = tf.Muted,
            Solo = tf.Solo,
            Type = type,
            Octave = tf.Octave ?? 4,
            GhostNoteSourceTrackId = tf.GhostNoteSourceTrackId,
            Derivation = BuildDerivation(tf),
            DefaultArticulation = PlacementSerializer.ParseArticulation(tf.DefaultArticulation)
        };
        // Config and effects are applied after construction, and the effect chain is filled in
        // place on the track's existing store.
        track.SetConfig(TrackConfigSerializerRegistry.Deserialize(tf.Instrument));
        EffectSerializer.DeserializeChain(tf.Effects, track.EffectStore.Chain);
        track.AutoEffectOrder = tf.AutoEffectOrder;
        // Stored integers that are not defined AudioEffectSlot values are dropped. A null or empty
        // list leaves the track's own EffectOrder as it is.
        if (tf.EffectOrder is { Count: > 0 })
            track.EffectOrder = tf.EffectOrder
                .Where(v => Enum.IsDefined(typeof(AudioEffectSlot), v))
                .Select(v => (AudioEffectSlot)v)
                .ToList();
        // Convert.FromBase64String throws FormatException if the stored text is not valid Base64.
        if (tf.PluginState is not null)
            track.PluginState = Convert.FromBase64String(tf.PluginState);
        if (tf.CcOverrides is { Count: > 0 })
            track.CcOverrides.Load(tf.CcOverrides);
        TrackPropertiesSerializer.Load(track, tf.Properties);

        return track;
    }

    /// <summary>
    /// Rebuilds the track's typed derivation from its provenance fields — at most one
    /// variant's fields are present per file (matching what <see cref="ToDto"/> wrote). Returns
    /// null for an ordinary track.
    /// </summary>
    private static TrackDerivation? BuildDerivation(TrackFileDto tf)
    {
        // Checks run in a fixed order: layer first, then drum piece, then generated. The first
        // present source id decides the variant.
        if (tf.LayerSourceTrackId is not null)
        {
            return new LayerDerivation(tf.LayerSourceTrackId, tf.LayerSemitoneOffset);
        }
        // A drum-piece source id whose role text does not parse falls through to the generated
        // check, and then to null if no generator source id is present.
        if (tf.DrumPieceSourceTrackId is not null
            && Enum.TryParse<DrumVoiceRole>(tf.DrumPieceRole, out var role))
        {
            return new DrumPieceDerivation(tf.DrumPieceSourceTrackId, role);
        }
        if (tf.SourceTrackId is not null)
        {
            return new GeneratedDerivation(
                tf.SourceTrackId, tf.GeneratorRecipeId, tf.GeneratorScript, tf.GenerationSeed);
        }
        return null;
    }
}
