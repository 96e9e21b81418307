/*
 * Drives the track mixer panel by mouse and checks the volume, mute and solo values it writes to
 * the tracks. It also plays a note through the audio host and checks that the master mixer's
 * metering service and its meter drawing both change. Pixel reads one pixel of a rendered frame.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Media.Imaging;
using Tortarix.Audio.Effects;
using Tortarix.Audio.Mix;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Song.Mix;
using Xunit;

namespace Tortarix.Tests.UI.Song;

public class MixerTests
{
    [Fact]
    public Task TrackMixer_SetsVolumeMuteAndSoloFromItsStrips() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic), ("Bass", TrackType.Melodic));
        // The view model gets an effect service built on the test studio's audio host.
        var vm = new TrackMixerViewModel(studio.Projects, studio.Composition, new AudioEffectService(studio.Audio.Host));
        var panel = new TrackMixerPanel(vm);
        panel.Connect(studio.Bus);
        var window = SongUi.Show(panel);
        SongUi.Click(window, panel, new Point(22, 20)); // the expand toggle
        Assert.True(vm.Expanded);

        // Strip i spans y = 40 + 72 i; its volume bar runs x = 20..160 at y + 28, M at (60, y + 47), S at (90, y + 47).
        SongUi.Drag(window, SongUi.At(window, panel, new Point(90, 68)), SongUi.At(window, panel, new Point(55, 68)));
        // Strip 0's M sits at y = 40 + 47 = 87.
        SongUi.Click(window, panel, new Point(60, 87));
        // Strip 1 starts at y = 112, so its S is at 112 + 47 = 159.
        SongUi.Click(window, panel, new Point(90, 72 + 87));

        var (keys, bass) = (studio.Project.Tracks[0], studio.Project.Tracks[1]);
        Assert.Equal(0.25f, keys.Volume, 3);
        Assert.True(keys.Muted);
        Assert.False(bass.Muted);
        Assert.True(bass.Solo);
        // Soloing Bass must leave Keys unsoloed.
        Assert.False(keys.Solo);
    });

    [Fact]
    public Task MasterMixer_ShowsTheLevelsTheHostMeasures() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic));
        var host = studio.Audio.Host;
        var effects = new AudioEffectService(host);
        var metering = new MixMeteringService(host, studio.Projects);
        var vm = new MasterMixerViewModel(studio.Projects, studio.Composition, effects, metering,
            new MixHarmonizeService(host, effects, studio.Bus));
        var view = new MasterMixerView(vm);
        view.Connect(studio.Bus);
        var window = SongUi.Show(view);
        var master = SongUi.All<MasterMixerView.MeterView>(view).Last();
        // Bottom of the left level bar of the master meter.
        var probe = SongUi.At(window, master, new Point(4, master.Bounds.Height - 3));
        // The colour there before any sound is made.
        var silent = Pixel(window, probe);

        var keys = studio.Project.Tracks[0];
        // The track gets a synth on the host, and its metering entry is keyed by the returned id.
        keys.NativeTrackId = host.CreateSynth("sine");
        host.NoteOn(keys.NativeTrackId, 69, 1f);
        Thread.Sleep(150); // the host renders on its own clock thread
        vm.IsActive = true;
        // The view model is made active first, then one poll reads the levels.
        metering.PollOnce();

        Assert.True(metering.Master.PeakL > 0);
        Assert.True(metering.Tracks[keys.NativeTrackId].RmsL > 0);
        // The meter must be drawn differently once levels arrive.
        Assert.NotEqual(silent, Pixel(window, probe));
        vm.IsActive = false;
    });

    internal static uint Pixel(Avalonia.Controls.Window window, Point at)
    {
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        // Assumes four bytes a pixel: the offset is the row (Y × RowBytes) plus X × 4, with both
        // coordinates truncated to whole pixels.
        return (uint)System.Runtime.InteropServices.Marshal.ReadInt32(buffer.Address, (int)at.Y * buffer.RowBytes + (int)at.X * 4);
    }
}
