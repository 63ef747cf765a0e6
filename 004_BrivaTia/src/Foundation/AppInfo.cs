using System.Reflection;
namespace BrivaTia.Foundation;

/// <summary>Build facts that the install count and the settings directory both have to agree on.</summary>
public static class AppInfo
{
    private static readonly Assembly App = typeof(AppInfo).Assembly;

    public static string Version { get; } = App.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}"
        : "1.0.0";

    /// <summary>
    /// An unset revision reads as -1 and is clamped to 0, so 2.3.1 gives Build 0.
    /// </summary>
    public static int Build { get; } = App.GetName().Version is { Revision: var r } && r >= 0 ? r : 0;

    public static string Copyright { get; } = App.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

    public const string Name = "BrivaTia";
    public const string Id = "com.belsarel.BrivaTia";
    public const string Executable = "BrivaTia";
    public const string CoreExecutable = "beam-cored";

    /// <summary>Where settings, data and cache live, under the XDG base directories.</summary>
    public static string SettingsFolder => Path.Combine(ConfigHome, Name);
    public static string LocalDataFolder => Path.Combine(DataHome, Name);
    public static string CacheFolder => Path.Combine(CacheHome, Name);

    /// <summary>
    /// An empty or relative XDG value is ignored and the home-based default is used, as the XDG
    /// base directory spec requires.
    /// </summary>
    public static string CacheHome =>
        Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { Length: > 0 } c && Path.IsPathRooted(c)
            ? c
            : Path.Combine(Home, ".cache");

    public static string ConfigHome =>
        Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } c && Path.IsPathRooted(c)
            ? c
            : Path.Combine(Home, ".config");

    public static string DataHome =>
        Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } d && Path.IsPathRooted(d)
            ? d
            : Path.Combine(Home, ".local", "share");

    /// <summary>
    /// All three base-directory fallbacks are built from this path.
    /// </summary>
    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The program to relaunch. For a <c>dotnet ./BrivaTia.dll</c> launch the host reports
    /// itself as <c>dotnet</c>; then fall back to the executable beside the app.</summary>
    public static string ExecutablePath =>
        Environment.ProcessPath is { } path
        && Path.GetFileNameWithoutExtension(path) != "dotnet"
            ? path
            : Path.Combine(AppContext.BaseDirectory, Executable);
}
