using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Microsoft.Extensions.Options;
using Tortarix.Catalog;
using Tortarix.Catalog.Patterns;
using Tortarix.Genre;
using Tortarix.Sequencer.Model;
using Tortarix.UI.Studio.Projects;
using Tortarix.UI.Studio.Startup;
using Xunit;

namespace Tortarix.Tests.UI.Studio;

public class RecoveryTests
{
    [Fact]
    public Task ARecoverySnapshot_IsOfferedAtStartupAndRestored() => UiSession.Run(async () =>
    {
        using var studio = new TestStudio(("Keys", TrackType.Melodic), ("Beat", TrackType.Drums));
        // SaveSnapshot writes RecoveryPath at once, without waiting for the timer.
        var autoSave = new AutoSaveService(studio.Projects);
        autoSave.Start();
        autoSave.SaveSnapshot();
        Assert.True(AutoSaveService.HasRecovery);

        // The splash serves as the owner that ShowDialog needs.
        var splash = new SplashWindow();
        splash.Show();
        var prompt = new RecoveryPromptDialog(File.GetLastWriteTime(AutoSaveService.RecoveryPath));
        // The dialog task is started first and awaited after Restore is clicked.
        var answer = prompt.ShowDialog<bool?>(splash);
        prompt.GetLogicalDescendants().OfType<Button>().Single(b => "Restore".Equals(b.Content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(await answer);

        var restored = ProjectStore.ResolveStartupProject(new StartupRecoverProject(AutoSaveService.RecoveryPath),
            new GenreProfileLibrary(), new PatternStore(Options.Create(new CatalogOptions())));
        // Tracks are compared by name and type, because the restored ones are new objects.
        Assert.Equal(studio.Project.Tracks.Select(t => (t.Name, t.Type)), restored.Tracks.Select(t => (t.Name, t.Type)));
        Assert.Equal(studio.Project.Structure.Sections.Select(s => s.Name), restored.Structure.Sections.Select(s => s.Name));

        // A clean shutdown leaves nothing to recover.
        autoSave.Shutdown();
        Assert.False(AutoSaveService.HasRecovery);
        splash.Close();
    });
}
