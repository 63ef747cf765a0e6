using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

namespace BrivaTia.Tests;

/// <summary>One headless Avalonia UI thread for the tests that need the app's dispatcher or its controls.</summary>
internal static class UiThread
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    public static Task<T> Run<T>(Func<Task<T>> work) => Session.Dispatch(work, CancellationToken.None);

    public static Task Run(Func<Task> work) => Session.Dispatch(async () => { await work(); return true; }, CancellationToken.None);

    public sealed class TestApp : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());

        public static AppBuilder BuildAvaloniaApp() =>
            AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
