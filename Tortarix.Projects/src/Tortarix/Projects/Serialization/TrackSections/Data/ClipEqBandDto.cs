namespace Tortarix.Projects.Serialization.TrackSections.Data;

/// <summary>Serialized form of <see cref="ClipEqBand"/>.</summary>
/// <param name="FreqHz">Centre frequency in hertz.</param>
/// <param name="BandwidthOctaves">Bandwidth in octaves.</param>
/// <param name="GainDb">Gain in decibels.</param>
internal record ClipEqBandDto(float FreqHz, float BandwidthOctaves, float GainDb);
