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

/// <summary>Keeps every test's data, settings and cache in a temporary folder, never in the real home.</summary>
internal static class TemporaryHome
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Set()
    {
        var home = Directory.CreateTempSubdirectory("brivatia-tests-").FullName;
        foreach (var name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_CACHE_HOME" })
            Environment.SetEnvironmentVariable(name, Path.Combine(home, name));
    }
}
