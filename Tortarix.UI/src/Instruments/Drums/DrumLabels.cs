using Tortarix.Sequencer.Drums;

namespace Tortarix.UI.Instruments.Drums;

/// <summary>A role's glyph, as the kit dialog's role labels show it.</summary>
internal static class DrumRoleIcons
{
    public static string For(DrumVoiceRole role) => role switch
    {
        DrumVoiceRole.Kick => "🥁",
        DrumVoiceRole.Snare => "🪘",
        DrumVoiceRole.HiHatClosed => "🎩",
        DrumVoiceRole.HiHatOpen => "⭕",
        DrumVoiceRole.Tom1 or DrumVoiceRole.Tom2 or DrumVoiceRole.Tom3 => "🔵",
        DrumVoiceRole.Crash => "💥",
        DrumVoiceRole.Ride => "⚪",
        DrumVoiceRole.Clap => "👏",
        _ => "♩",
    };
}

/// <summary>The name of a lane's step rate.</summary>
internal static class DrumLaneRateLabels
{
    public static string Name(DrumStepRate rate) => rate switch
    {
        DrumStepRate.Eighth => "Two sixteenths",
        DrumStepRate.EighthTriplet => "Three per beat",
        DrumStepRate.SixteenthTriplet => "Six per beat",
        DrumStepRate.ThirtySecond => "Half a sixteenth",
        _ => "One sixteenth",
    };
}
