/*
 * Turns a WindPattern into WindSectionData and back, so wind sections can be stored as JSON. Enum
 * values such as tone mode, dynamics and transitions are saved as their names with ToString and
 * read back with Enum.TryParse. Notes are flattened to MIDI number, ticks and velocity, and
 * rebuilt with Note.FromMidi. On load, phrases are rebuilt and appended in the order they were
 * saved.
 */
using System.Linq;
using Tortarix.Projects.Serialization.TrackSections.Data;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;
using Tortarix.Theory.Core;

namespace Tortarix.Projects.Serialization;

/// <summary>
/// Serializes and deserializes <see cref="WindPattern"/> instances.
/// </summary>
internal sealed class WindSectionSerializer : ISectionSerializer
{
    public string Discriminator => "Wind";

    public Type PatternType => typeof(WindPattern);

    public Type DataType => typeof(WindSectionData);

    public InstrumentSectionData Serialize(ITrackPattern pattern)
    {
        // The casts here and in Deserialize throw InvalidCastException for any other type, so
        // callers must pair this serializer with PatternType and DataType.
        var wind = (WindPattern)pattern;

        // Transition names keep their list order, because index i is what Deserialize passes back
        // to SetTransition.
        var phraseDtos = wind.Phrases
            .Select(ph => new WindPhraseDto(
                ph.StartTick,
                ph.Notes.Select(n => new NoteEventDto(n.MidiNote, n.StartTick, n.DurationTicks, n.Velocity)).ToList(),
                ph.Transitions.Select(t => t.ToString()).ToList(),
                ph.Dynamics.Start.ToString(),
                ph.Dynamics.End.ToString(),
                ph.Dynamics.Curve.ToString()))
            .ToList();

        return new WindSectionData(wind.Name, wind.LengthTicks, phraseDtos, wind.ToneMode.ToString());
    }

    public ITrackPattern Deserialize(InstrumentSectionData data)
    {
        var windData = (WindSectionData)data;

        var wind = new WindPattern(windData.Name, windData.LengthTicks);
        // A missing or unrecognized tone mode keeps whatever ToneMode the WindPattern constructor
        // sets.
        if (windData.ToneMode != null && Enum.TryParse<ToneMode>(windData.ToneMode, out var mode))
            wind.ToneMode = mode;

        // A null Phrases list loads as a pattern with no phrases.
        foreach (var phraseDto in windData.Phrases ?? [])
        {
            // Unparsable dynamics fall back to MF for start and end and to Linear
            // for the curve.
            var dynStart = Enum.TryParse<DynamicLevel>(phraseDto.DynamicStart, out var ds) ? ds : DynamicLevel.MF;
            var dynEnd = Enum.TryParse<DynamicLevel>(phraseDto.DynamicEnd, out var de) ? de : DynamicLevel.MF;
            var dynCurve = Enum.TryParse<Sequencer.Wind.DynamicCurve>(phraseDto.DynamicCurve, out var dc) ? dc : Sequencer.Wind.DynamicCurve.Linear;

            var phrase = new WindPhrase { StartTick = phraseDto.StartTick };
            phrase.Dynamics = new DynamicEnvelope { Start = dynStart, End = dynEnd, Curve = dynCurve };

            foreach (var noteDto in phraseDto.Notes)
                phrase.AddNote(new NoteEvent(Note.FromMidi(noteDto.MidiNote), noteDto.StartTick, noteDto.DurationTicks, noteDto.Velocity));

            // Stops at the shorter of the two lists, so surplus saved entries are dropped. For
            // example, with 3 saved and 2 present, only indices 0 and 1 are set. An unparsable
            // name leaves that index unchanged.
            for (var i = 0; i < phraseDto.Transitions.Count && i < phrase.Transitions.Count; i++)
            {
                if (Enum.TryParse<WindArticulationType>(phraseDto.Transitions[i], out var artType))
                    phrase.SetTransition(i, artType);
            }

            wind.Phrases.Add(phrase);
        }

        return wind;
    }
}
