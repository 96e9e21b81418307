using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Tortarix.Audio.Effects;
using Tortarix.Core.Effects;
using Tortarix.Sequencer.Model;
using Tortarix.Tests.Audio;
using Tortarix.UI.Effects;
using Xunit;

namespace Tortarix.Tests.UI.Song;

public class EffectRackTests
{
    [Fact]
    public Task Strip_AddsReordersBypassesAndEditsEffects_AndTheHostGetsEachChange() => UiSession.Run(() =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic));
        var track = studio.Project.Tracks[0];
        // A fixed native id lets every recorded engine call be matched by its first argument.
        track.NativeTrackId = 7;
        var (host, record) = RecordingHost.Create();
        var strip = new EffectStrip(new AudioEffectService(host), studio.Composition, studio.Transport, studio.Bus);
        var window = SongUi.Show(strip);
        // Gives the strip a current section and track to edit.
        studio.Composition.PublishCurrentState();

        // Add two effects from the picker; each opens its detail popup, which Escape closes.
        foreach (var name in new[] { "Compressor", "Reverb" })
        {
            SongUi.Click(window, SongUi.All<EffectAddCard>(strip).Single());
            var row = SongUi.All<DockPanel>(window).First(d => SongUi.All<TextBlock>(d).Any(t => t.Text == name));
            SongUi.All<CheckBox>(row).Single().IsChecked = true;
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        }
        var sets = record.Of("SetEffectParam");
        // Each slot owns a block of 16 parameter ids. Offset 0 switches the slot, and a value of 1
        // means on.
        Assert.Contains(sets, a => (int)a[0]! == 7 && (int)a[1]! == (int)AudioEffectSlot.Compressor * 16 && (float)a[2]! == 1f);
        Assert.Contains(sets, a => (int)a[0]! == 7 && (int)a[1]! == (int)AudioEffectSlot.Reverb * 16 && (float)a[2]! == 1f);

        // Manual order: dragging Reverb onto Compressor swaps them in the engine.
        SongUi.All<CheckBox>(strip).Single(c => (string?)c.Content == "Auto").IsChecked = false;
        // Applies the layout change from turning off Auto before the cards are read.
        window.UpdateLayout();
        var cards = SongUi.All<EffectCompactCard>(strip).Where(c => c.IsVisible).ToList();
        Assert.Equal(["Compressor", "Reverb"], cards.Select(c => c.VM.Name));
        var reverb = cards[1];
        SongUi.Drag(window, SongUi.At(window, reverb), SongUi.At(window, cards[0]));
        // The second argument of SetEffectOrder is the new slot order.
        Assert.Equal([(int)AudioEffectSlot.Reverb, (int)AudioEffectSlot.Compressor], (int[])record.Of("SetEffectOrder").Last()[1]!);

        // The compressor card's dot bypasses it in the engine only.
        var compressor = cards[0];
        SongUi.Click(window, compressor, new Point(compressor.Bounds.Width - 12, compressor.Bounds.Height / 2));
        // Filtering on id 0 means the compressor's block must start at 0, so the Compressor slot's
        // value is 0.
        Assert.Equal(0f, (float)record.Of("SetEffectParam").Last(a => (int)a[1]! == 0)[2]!);

        // The wheel over the reverb card edits its first knob, stored in the section and sent.
        int sent = record.Of("SetEffectParam").Count;
        window.MouseWheel(SongUi.At(window, reverb), new Vector(0, 1));
        var stored = studio.Composition.FindPlacement(studio.Composition.CurrentSection, track)!.Effects.Get(AudioEffectSlot.Reverb)!;
        // A single wheel step changes exactly one macro away from its default.
        var edited = Enumerable.Range(0, EffectCatalog.Reverb.Macros.Count)
            .Single(i => stored.GetParam($"Macro{i}") != EffectCatalog.Reverb.Macros[i].Default);
        // Macros start at offset 2 in the slot's block, so macro 0 of the reverb is Reverb * 16 +
        // 2.
        Assert.Contains(record.Of("SetEffectParam").Skip(sent), a => (int)a[0]! == 7
            && (int)a[1]! == (int)AudioEffectSlot.Reverb * 16 + 2 + edited && (float)a[2]! == stored.GetParam($"Macro{edited}"));
    });

    [Fact]
    public Task EachSlotOpensItsVisualizer_AndAPadDragSetsTwoMacros() => UiSession.Run(() =>
    {
        var withHero = new List<AudioEffectSlot>();
        var anchor = new Border();
        var window = SongUi.Show(anchor, 700, 300);
        foreach (var descriptor in EffectCatalog.All)
        {
            var vm = new EffectCardViewModel(descriptor);
            // Slots without a visualizer are skipped and left out of withHero.
            if (!EffectHeroFactory.TryCreate(descriptor.Slot, vm, out var hero)) continue;
            withHero.Add(descriptor.Slot);
            Assert.Equal($"{descriptor.Slot}Visualizer", hero.GetType().Name);
            // The effect's popup lays the visualizer out above its knobs.
            var popup = new EffectPopup(vm, () => { }, anchor, "Intro", null, hero: (Control)hero, hiddenMacros: hero.OwnedMacros);
            popup.Open();
            window.UpdateLayout();
            Assert.True(((Control)hero).Bounds is { Width: > 0, Height: > 0 }, $"{descriptor.Slot} visualizer is not laid out");
            popup.Close();
        }
        window.Close();
        // The expected list is in EffectCatalog.All order, because withHero is filled in that
        // order.
        Assert.Equal(
            [AudioEffectSlot.Saturation, AudioEffectSlot.Bitcrusher, AudioEffectSlot.Tone, AudioEffectSlot.Equalizer, AudioEffectSlot.Chorus,
             AudioEffectSlot.Filter, AudioEffectSlot.StereoWidener, AudioEffectSlot.AutoPan, AudioEffectSlot.Delay, AudioEffectSlot.Reverb,
             AudioEffectSlot.Vinyl, AudioEffectSlot.Scratch, AudioEffectSlot.Gate, AudioEffectSlot.Volume],
            withHero);

        // The gate's pad: rate from left to right, depth from top to bottom (plot 16..544 × 26..120).
        var gate = new EffectCardViewModel(EffectCatalog.Gate);
        EffectHeroFactory.TryCreate(AudioEffectSlot.Gate, gate, out var gateHero);
        int changes = 0;
        gateHero!.ValueChanged += () => changes++;
        var gateWindow = SongUi.Show((Control)gateHero, 700, 300);
        SongUi.Drag(gateWindow, SongUi.At(gateWindow, (Control)gateHero),
            SongUi.At(gateWindow, (Control)gateHero, new Point(16 + 528 * 0.25, 26 + 94 * 0.75)));
        Assert.Equal(0.25f, gate.GetMacro(0), 3);
        Assert.Equal(0.75f, gate.GetMacro(1), 3);
        // The whole drag raises ValueChanged only once.
        Assert.Equal(1, changes);
    });
}
