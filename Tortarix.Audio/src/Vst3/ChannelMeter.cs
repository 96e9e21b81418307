/*
 * Carries peak and RMS levels for the left and right channels.
 */
namespace Tortarix.Audio.Vst3;

public readonly record struct ChannelMeter(float PeakL, float PeakR, float RmsL, float RmsR);
