using Avalonia;
using Avalonia.Dialogs;
using Avalonia.Headless;

namespace Tortarix.Tests.UI;

/// <summary>
/// One Avalonia headless session for the UI tests (Skia rendering, so windows can be captured),
/// running the studio's own <see cref="Tortarix.UI.Studio.Shell.App"/>: its theme, and its service registrations in
/// <see cref="Tortarix.UI.Studio.Shell.App.Services"/>. <see cref="Run"/> executes a test body on its UI thread.
/// </summary>
public static class UiSession
{
    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(UiSession)));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Tortarix.UI.Studio.Shell.App>()
        .UseSkia()
        .UseManagedSystemDialogs()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static Task Run(Func<Task> body) =>
        Session.Value.Dispatch(async () => { await body(); return 0; }, CancellationToken.None);

    public static Task Run(Action body) => Session.Value.Dispatch(body, CancellationToken.None);
}
