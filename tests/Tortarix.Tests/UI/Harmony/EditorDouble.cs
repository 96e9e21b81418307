using System.Reflection;
using Tortarix.Generative.Grading;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Scales;
using Tortarix.UI.Instruments.Shared;

namespace Tortarix.Tests.UI.Harmony;

/// <summary>
/// The melodic editor as the generators reach it (<see cref="IMelodicEditor"/>) over a pattern of
/// the test project: C major, MIDI 60–84 on screen, octave 4. It records what the generators hand
/// back (ReplaceNotesFrom, SetCurrentGrade) instead of standing in for the piano roll's own edits.
/// </summary>
public class EditorDouble : DispatchProxy
{
    internal Pattern Pattern = null!;
    internal List<(long From, List<NoteEvent> Notes)> Replaced { get; } = [];
    internal SectionGrade? Grade;

    internal static (IMelodicEditor Editor, EditorDouble Double) Over(Pattern pattern)
    {
        var editor = Create<IMelodicEditor, EditorDouble>();
        var self = (EditorDouble)(object)editor;
        self.Pattern = pattern;
        return (editor, self);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        switch (method!.Name)
        {
            case "get_Pattern": return Pattern;
            case "get_CurrentKey": return MusicalKey.CMajor;
            case "get_CurrentOctave": return 4;
            case "get_GenerationMidiRange": return (60, 84);
            case "ReplaceNotesFrom": Replaced.Add(((long)args![0]!, [.. (IEnumerable<NoteEvent>)args[1]!])); return null;
            case "SetCurrentGrade": Grade = (SectionGrade)args![0]!; return null;
            case "RefreshAll": return null;
            default: throw new NotSupportedException(method.Name);
        }
    }
}
