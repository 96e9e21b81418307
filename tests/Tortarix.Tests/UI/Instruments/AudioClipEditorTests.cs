using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Tortarix.Sequencer.Model;
using Tortarix.Sequencer.Playback;
using Tortarix.UI.Core.Controls;
using Tortarix.UI.Instruments.AudioClip;
using Xunit;

namespace Tortarix.Tests.UI.Instruments;

public class AudioClipEditorTests
{
    /// <summary>One second of 8 kHz 16-bit mono silence, with a 3-byte chunk (and its pad byte) before the data.</summary>
    private static string WriteWav()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("tortarix-clip").FullName, "hit.wav");
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(4 + 24 + 12 + 8 + 16000); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("note"u8); w.Write(3); w.Write("abc\0"u8);
        w.Write("data"u8); w.Write(16000); w.Write(new byte[16000]);
        return path;
    }

    [Fact]
    public Task AudioClip_AWavIsAddedAtItsLengthThenTrimmedAndProcessed() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Loops", TrackType.AudioClip));
        var editor = new AudioClipEditor(studio.Bus, studio.Transport, studio.Audio.Sequencer.ClipOutput!, studio.Projects, studio.Composition);
        var window = new Window { Width = 1000, Height = 400, Content = editor };
        window.Show();
        var loops = studio.Project.Tracks[0];
        var verse = studio.Project.Structure.Sections[1];
        studio.Composition.OpenEditor(verse, loops);
        window.UpdateLayout();
        var pattern = (AudioClipPattern)loops.GetPlacementAt(studio.Composition.SectionStartTick(verse))!.Pattern;

        // One second at 120 bpm is two beats.
        var wav = WriteWav();
        editor.AddClip(wav, 0);
        var clip = Assert.Single(pattern.Clips);
        Assert.Equal(960, clip.DurationTicks);

        // The clip is drawn at 4 ticks a pixel: pulling its right edge 120 px in trims a beat.
        window.MouseDown(new Point(236, 50), MouseButton.Left);
        window.MouseMove(new Point(116, 50));
        window.MouseUp(new Point(116, 50), MouseButton.Left);
        Assert.Equal(480, clip.DurationTicks);

        // A click selects it and opens its processing; reversing it is kept on the clip and played.
        window.MouseDown(new Point(60, 50), MouseButton.Left);
        window.MouseUp(new Point(60, 50), MouseButton.Left);
        var reverse = editor.GetLogicalDescendants().OfType<KiwiToggleGroup>().First();
        reverse.SelectedIndex = 1;
        Assert.True(clip.Processing!.Reversed);
        Assert.True(ClipPlayback.From(clip, clip.TrimStartFrames, clip.TrimEndFrames).Reversed);
        window.Close();
        Directory.Delete(Path.GetDirectoryName(wav)!, true);
    });
}
