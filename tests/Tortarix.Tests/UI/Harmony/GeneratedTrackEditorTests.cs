using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using AvaloniaEdit;
using Microsoft.Extensions.Options;
using Tortarix.Catalog;
using Tortarix.Catalog.Instruments;
using Tortarix.Sequencer.Model;
using Tortarix.Theory.Core;
using Tortarix.UI.Instruments.Generated;
using Xunit;

namespace Tortarix.Tests.UI.Harmony;

public class GeneratedTrackEditorTests
{
    [Fact]
    public Task TheScriptPreviewsItsNotesAndASyntaxErrorLeadsToItsLine() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Lead", TrackType.Melodic));
        var lead = studio.Project.Tracks[0];
        var firstClip = (Pattern)lead.Placements[0].Pattern;
        // Two notes in the lead's first clip give the "2 note(s)" preview line.
        firstClip.AddNote(new NoteEvent(new Note(PitchClass.C, 4), 0, 480));
        firstClip.AddNote(new NoteEvent(new Note(PitchClass.E, 4), 480, 480));
        var generated = studio.Projects.AddGeneratedTrack(lead, "none");
        // The body is the script's second line, so body line n is script line n + 1.
        const string script = "on source_note\n    emit_note(source_pitch + 12, source_beat, source_length)\nend";
        studio.Projects.SetGeneratorScript(generated, script);

        var editor = new GeneratedTrackEditor(studio.Projects, studio.Composition, studio.Transport,
            new InstrumentLibrary(Options.Create(new CatalogOptions()), studio.Audio.KiwiSynthManager), studio.Audio.InstrumentLoader);
        editor.Subscribe(studio.Bus);
        var window = new Window { Width = 1400, Height = 800, Content = editor };
        window.Show();
        studio.Composition.OpenEditor(studio.Project.Structure.Sections[0], generated);
        window.UpdateLayout();

        // The console is found as the content of the scroll viewer whose height is 110; changing
        // that height breaks the lookup.
        var console = (TextBlock)editor.GetLogicalDescendants().OfType<ScrollViewer>().First(s => s.Height == 110).Content!;
        Assert.StartsWith("2 note(s) in the first clip", console.Text);

        // The handler view shows the body; a second line with a dangling operator is typed after it.
        var box = editor.GetLogicalDescendants().OfType<TextEditor>().Single();
        box.TextArea.Focus();
        // With the caret at the end, Enter appends a new line after the body.
        box.CaretOffset = box.Document.TextLength;
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        window.KeyTextInput("emit_note(source_pitch +, 1)");
        Assert.EndsWith("\nemit_note(source_pitch +, 1)", box.Text);
        editor.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Apply")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // Line 3 of the whole script, which is kept unchanged; clicking the message puts the
        // caret on the handler's line 2.
        Assert.StartsWith("Line 3:", console.Text);
        // A failed Apply leaves the stored script exactly as it was.
        Assert.Equal(script, ((GeneratedDerivation)generated.Derivation!).Script);
        // A point 4 px inside the console's top left corner is the click on the message.
        var at = console.TranslatePoint(new Point(4, 4), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Assert.Equal(2, box.Document.GetLineByOffset(box.CaretOffset).LineNumber);
        window.Close();
    });
}
