using Tortarix.Genre.Model;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.Theory.Scales;

namespace Tortarix.Generative.Background;

/// <summary>
/// The static pedal a section runs under: tonic under the intro and outro,
/// dominant under the breakdown. Any other section runs without a static pedal.
/// </summary>
public static class PedalTone
{
    /// <summary>The pedal a section role runs under, or <see cref="PedalKind.None"/>.</summary>
    public static PedalKind For(SectionRole role) => role switch
    {
        SectionRole.Intro => PedalKind.Tonic,
        SectionRole.Outro => PedalKind.Tonic,
        SectionRole.Breakdown => PedalKind.Dominant,
        _ => PedalKind.None,
    };

    /// <summary>The single sub-bass tone for one section, or null for <see cref="PedalKind.None"/>.</summary>
    public static NoteEvent? Build(
        PedalKind kind, MusicalKey key, long sectionStart, long sectionLength,
        int subLow, int subHigh, float velocity)
    {
        if (kind == PedalKind.None || sectionLength <= 0L)
        {
            return null;
        }

        // Degree 1 gives the tonic and degree 5 the dominant, since only Tonic and Dominant reach
        // here.
        PitchClass pitch = key.Scale.GetDegree(kind == PedalKind.Tonic ? 1 : 5);
        int center = (subLow + subHigh) / 2;
        // Centring in the sub band picks the octave of the pedal nearest the middle of that band.
        int midi = RegisterBands.PlacePitchClass(pitch, center, subLow, subHigh);
        return new NoteEvent(Theory.Core.Note.FromMidi(midi), sectionStart, sectionLength, velocity);
    }
}
