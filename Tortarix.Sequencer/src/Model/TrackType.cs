namespace Tortarix.Sequencer.Model;

/// <summary>
/// Which kind of part a track plays.
/// </summary>
public enum TrackType
{
    /// <summary>Keyboard, piano, synth pad — any sustained or plucked melodic instrument.</summary>
    Melodic,

    /// <summary>Electric guitar or another pitched fretted instrument.</summary>
    Guitar,

    /// <summary>Drum kit.</summary>
    Drums,

    /// <summary>Trumpet, flute, saxophone — anything this engine can play a
    /// breath-state expression vocabulary for.</summary>
    Wind,

    /// <summary>Violin, viola, cello, double bass — anything this engine can play
    /// a bow-state expression vocabulary for.</summary>
    BowedStrings,

    /// <summary>An external audio clip (SE or score-aligned).</summary>
    AudioClip,

    /// <summary>A vocal turned into instrumental material — bounced audio,
    /// pitch mapped to the selected note stream, carrier, or layered render.</summary>
    Voice,

    /// <summary>A track whose notes are generated on demand each play, such as
    /// an arpeggio.</summary>
    Generated
}
