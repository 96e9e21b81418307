/*
 * Converts a track's property bag to a string dictionary and back for three known keys. Save omits
 * empty strings and returns null when nothing is written, and Load skips absent, empty or
 * unparsable entries silently.
 */
using System;
using System.Collections.Generic;
using Tortarix.Sequencer.Model;

namespace Tortarix.Projects.Serialization;

/// <summary>
/// Serializes TrackPropertyBag to a flat Dictionary&lt;string, string&gt; for on-disk storage.
/// </summary>
internal static class TrackPropertiesSerializer
{
    public static Dictionary<string, string>? Save(Track track)
    {
        var bag = track.PropertiesOrNull;
        if (bag is null || bag.IsEmpty)
            return null;

        var dict = new Dictionary<string, string>();

        // The articulation family is written by enum name, which Load parses back.
        if (bag.TryGet(TrackProperties.ArticulationFamily, out ArticulationFamily af))
            dict[TrackProperties.ArticulationFamily.Name] = af.ToString();

        // Null or empty sidechain sources are not written, so the key is absent from the file
        // rather than blank.
        if (bag.TryGet(TrackProperties.SidechainSource, out string ss) && !string.IsNullOrEmpty(ss))
            dict[TrackProperties.SidechainSource.Name] = ss;

        if (bag.TryGet(TrackProperties.GeneratedMidiDestination, out string dest) && !string.IsNullOrEmpty(dest))
            dict[TrackProperties.GeneratedMidiDestination.Name] = dest;

        return dict.Count == 0 ? null : dict;
    }

    public static void Load(Track track, Dictionary<string, string>? properties)
    {
        if (properties is null || properties.Count == 0) return;

        // If the family name does not parse as an ArticulationFamily, that property is left unset
        // while the remaining keys are still read.
        if (properties.TryGetValue(TrackProperties.ArticulationFamily.Name, out string? afStr)
            && Enum.TryParse(afStr, out ArticulationFamily af))
            track.Properties.Set(TrackProperties.ArticulationFamily, af);

        if (properties.TryGetValue(TrackProperties.SidechainSource.Name, out string? ssStr) && !string.IsNullOrEmpty(ssStr))
            track.Properties.Set(TrackProperties.SidechainSource, ssStr);

        // Checks for an empty string in the same way as Save, so a blank destination in the file
        // is not set on the track.
        if (properties.TryGetValue(TrackProperties.GeneratedMidiDestination.Name, out string? destStr)
            && !string.IsNullOrEmpty(destStr))
            track.Properties.Set(TrackProperties.GeneratedMidiDestination, destStr);
    }
}
