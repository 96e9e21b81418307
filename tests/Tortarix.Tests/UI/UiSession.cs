using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;

namespace Tortarix.Tests.UI;

/// <summary>
/// One Avalonia headless session for the UI tests (Skia rendering, so windows can be captured),
/// with the studio's control theme. <see cref="Run"/> executes a test body on its UI thread.
/// </summary>
public static class UiSession
{
    private static readonly Lazy<HeadlessUnitTestSession> Session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(UiSession)));

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static Task Run(Func<Task> body) =>
        Session.Value.Dispatch(async () => { await body(); return 0; }, CancellationToken.None);

    public static Task Run(Action body) => Session.Value.Dispatch(body, CancellationToken.None);

    private sealed class TestApp : Application
    {
        public override void Initialize() =>
            Styles.Add(new StyleInclude(new Uri("avares://Tortarix.UI/")) { Source = new Uri("avares://Tortarix.UI/Core/Theme/Styles/Opaque.axaml") });
    }
}
