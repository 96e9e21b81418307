/*
 * Fixed catalog entry for the single Kiwipulse drum instrument: free tier, Drums family, its own
 * format type, and the id "kiwipulse:kit".
 */
namespace Tortarix.Audio.Kiwipulse;

using Tortarix.Core;
using Tortarix.Core.Instruments;

public static class KiwipulseInstrument
{
    public const string Id = "kiwipulse:kit";

    public static InstrumentInfo Info { get; } = new(
        Id,
        "Kiwipulse",
        InstrumentFormatType.Kiwipulse,
        string.Empty,
        GeneralMidiFamily.Drums,
        "Tortarix",
        "Drums",
        string.Empty,
        Tier.Free,
        string.Empty,
        "Drum sounds designed as an anatomy: something that hits, meeting something that rings, in a room",
        StarterKit: false,
        Tags: ["drums", "kiwipulse", "sound design"]);
}
