/*
 * Maps a WindPattern to and from the Riff DTO. Each phrase becomes a ProjectEntry holding its
 * start tick, its notes, its transitions as name strings and its dynamic envelope as three enum
 * names. ToTrackPattern rebuilds the phrases in the same order. It parses the names back with
 * Enum.TryParse and keeps the defaults for any that do not parse.
 */
using App.Json;
using Tortarix;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Wind;
using Tortarix.Theory.Core;

namespace Model;

/// <summary>Persists a <see cref="WindPattern"/> phrase list.</summary>
internal sealed class WindPatternMapper : ITrackPatternBinding
{
    /// <summary>Dispatch key.</summary>
    public string Name => typeof(WindPattern).Name;

    /// <summary>Concrete track type.</summary>
    public Type ModelType => typeof(WindPattern);

    /// <summary>Serialization DTO type.</summary>
    public Type ValueType => typeof(Riff);

    /// <summary>Converts a loaded wind pattern to DTO.</summary>
    public Node FromTrackPattern(ITrackPattern pattern)
    {
        var wind = (WindPattern)pattern;
        // Notes are written with null and false as their last two fields, and ToTrackPattern does
        // not read either of them back.
        var phrases = new List<ProjectEntry>(wind.Phrases.Select(phrase => new ProjectEntry(
            phrase.StartTick,
            new List<NoteEvent3>(phrase.Notes.Select(n => new NoteEvent3(n.MidiNote, n.StartTick, n.DurationTicks, n.Velocity, null, false))),
            new List<string>(phrase.Transitions.Select(t => t.ToString())),
            phrase.Dynamics.Start.ToString(),
            phrase.Dynamics.End.ToString(),
            phrase.Dynamics.Curve.ToString())));

        return new Riff(wind.Name, wind.LengthTicks, phrases, wind.ToneMode.ToString());
    }

    /// <summary>Restores a wind pattern from DTO.</summary>
    public ITrackPattern ToTrackPattern(Node dto)
    {
        var dt = (Riff)dto;
        var wind = new WindPattern(dt.Resolve(), dt.GetLength());
        // A null or unparseable tone mode keeps the value the constructor set.
        if (dt.ToneMode is not null && Enum.TryParse<ToneMode>(dt.ToneMode, out var tone))
        {
            wind.ToneMode = tone;
        }

        foreach (var phraseDto in dt.Phrases ?? [])
        {
            var phrase = new WindPhrase { StartTick = phraseDto.Id };
            // Unparseable dynamics fall back to Mf at both ends and to a Constant curve.
            phrase.Dynamics = new DynamicEnvelope
            {
                Start = Enum.TryParse<DynamicLevel>(phraseDto.Title, out var ds) ? ds : DynamicLevel.Mf,
                End = Enum.TryParse<DynamicLevel>(phraseDto.Summary, out var de) ? de : DynamicLevel.Mf,
                Curve = Enum.TryParse<DynamicCurve>(phraseDto.Source, out var dc) ? dc : DynamicCurve.Constant,
            };

            foreach (var n in phraseDto.Items)
            {
                phrase.AddNote(new NoteEvent(Note.FromMidi(n.GetChannel()), n.GetStartTick(), n.GetLengthTicks(), n.GetVelocity()));
            }

            // Tags map to transitions by index, and the loop stops at the shorter of the two
            // lists. For example, with 3 tags and 2 transitions only indices 0 and 1 are set. A
            // tag that does not parse leaves its transition unchanged.
            for (var i = 0; i < phraseDto.Tags.Count && i < phrase.Transitions.Count; i++)
            {
                if (Enum.TryParse<WindArticulationType>(phraseDto.Tags[i], out var transition))
                {
                    phrase.SetTransition(i, transition);
                }
            }

            wind.Phrases.Add(phrase);
        }

        return wind;
    }
}
