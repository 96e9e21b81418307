using Tortarix.Generative.Generated;
using Tortarix.Generative.Scripting;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Xunit;

namespace Tortarix.Tests.Generative;

public class ScriptAndRecipeTests
{
    /// <summary>
    /// A master melody over both sections: quarter notes on chord tones, resting in the last bar of
    /// each section so that each section is one phrase.
    /// </summary>
    private static GeneratedTrackContext Song()
    {
        var master = new List<NoteEvent>();
        for (long tick = 0; tick < GeneratorTests.Length; tick += 480)
        {
            // tick / 1920 is the bar index, so this skips bars 3 and 7, the last bar of each
            // four-bar section.
            if (tick / 1920 % 4 == 3)
            {
                continue;
            }

            // The progression covers 0 to Length, so a chord is always active here.
            var chord = HarmonicSlot.ActiveChordAt(GeneratorTests.Chords, tick)!;
            var tones = chord.PitchClasses();
            // tick / 480 counts beats, so the melody steps through the chord's tones one beat at a
            // time.
            master.Add(new NoteEvent(new Note(tones[(int)(tick / 480 % tones.Length)], 4), tick, 480, 0.8f));
        }

        return new GeneratedTrackContext
        {
            MasterNotes = master,
            LengthTicks = GeneratorTests.Length,
            Key = GeneratorTests.Key,
            Chords = GeneratorTests.Chords,
            LowMidi = 36,
            HighMidi = 96,
            Seed = 4,
        };
    }

    public static TheoryData<string> RecipeIds() => [.. GeneratedTrackRecipes.All.Select(r => r.Id)];

    [Theory]
    [MemberData(nameof(RecipeIds))]
    public void BuiltInRecipe_YieldsNotesForATwoSectionSong(string id)
    {
        var recipe = GeneratedTrackRecipes.Find(id)!;
        var result = recipe.Generate(Song());

        Assert.Null((recipe as ScriptRecipe)?.LastError);
        Assert.NotEmpty(result.Notes);
        Assert.Contains(result.Notes, n => n.StartTick >= 4 * 1920);
        // The upper bound is inclusive here, unlike the generator test's Length - 1.
        Assert.All(result.Notes, n => Assert.InRange(n.StartTick, 0, GeneratorTests.Length));
    }

    [Fact]
    public void Script_RunsHandlersVariablesBranchesLoopsAndCalls()
    {
        var script = GeneratorScript.Parse("""
            on init
                var octave = 12
            end
            on bar
                if bar_index == 2
                    repeat 3 as i
                        emit_note(scale_degree(1) + octave + i * 2, 1 + i, 1, 0.5)
                    end
                else
                    emit_note(60, 1)
                end
            end
            """);
        var notes = script.Run(Song()).Notes;

        // Eight bars: one note per bar, and three rising notes in bar 2.
        Assert.Equal(10, notes.Count);
        var bar2 = notes.Where(n => n.StartTick >= 1920 && n.StartTick < 3840).OrderBy(n => n.StartTick).ToArray();
        Assert.Equal([1920L, 2400L, 2880L], bar2.Select(n => n.StartTick).ToArray());
        Assert.Equal(bar2[0].MidiNote + 2, bar2[1].MidiNote);
        Assert.Equal(bar2[0].MidiNote + 4, bar2[2].MidiNote);
        // Degree 1 of C major plus an octave is a C, so the pitch is a multiple of 12.
        Assert.Equal(0, bar2[0].MidiNote % 12);
        // The first note comes from bar 1's else branch, MIDI 60.
        Assert.Equal(60, notes.OrderBy(n => n.StartTick).First().MidiNote);
    }

    [Fact]
    public void AHandlerAddedToAPlainScript_KeepsItsText_AndTheBeatStarterHitsEveryBeatOnce()
    {
        var scopes = ScriptScopeModel.Parse("var lift = 12");
        scopes.AddScope("on beat", ScriptStarters.Body("on beat"));
        // Adding a handler must not drop the script's top-level text.
        Assert.Contains("var lift = 12", scopes.Assemble());

        var notes = GeneratorScript.Parse("on beat\n" + ScriptStarters.Body("on beat") + "\nend").Run(Song()).Notes;

        // Eight bars of four beats: one note on each beat.
        Assert.Equal(Enumerable.Range(0, 32).Select(b => b * 480L), notes.Select(n => n.StartTick).Order());
    }

    [Fact]
    public void Script_SyntaxErrorReportsItsLine()
    {
        var ex = Assert.Throws<ScriptException>(() => GeneratorScript.Parse("on bar\n    var x = (1 +\nend\n"));
        Assert.Equal(2, ex.Line);
        Assert.Contains("end of line", ex.Message);
    }
}
