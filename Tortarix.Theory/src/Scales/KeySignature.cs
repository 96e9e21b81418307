using Tortarix.Theory.Core;

namespace Tortarix.Theory.Scales;

public static class KeySignature
{
    /// <summary>
    /// The name of a pitch class outside any key. The black keys take the spelling most keys use:
    /// C#, Eb, F#, Ab, Bb (the spelling the catalog's key names use too).
    /// </summary>
    public static string DefaultName(PitchClass pitch) => pitch switch
    {
        PitchClass.Cs => "C#",
        PitchClass.Ds => "Eb",
        PitchClass.Fs => "F#",
        PitchClass.Gs => "Ab",
        PitchClass.As => "Bb",
        _ => pitch.ToString(),
    };
}
