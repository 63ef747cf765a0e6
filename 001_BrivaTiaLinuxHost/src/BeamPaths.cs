using System.Runtime.Versioning;

namespace BrivaTia.LinuxHost;

/// <summary>
/// Where the Linux app lives on disk.
/// </summary>
[SupportedOSPlatform("linux")]
public static class BeamPaths
{
    /// <summary>The app's name in its data path, the folder from which everything lower sits.</summary>
    public const string Name = "BrivaTia";

    /// <summary>The app's data directory, under local application data.</summary>
    public static string AppDataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), Name);

    /// <summary>The core's data directory.</summary>
    public static string CoreDataDir => Path.Combine(AppDataDir, "core");

    /// <summary>The app's logs directory.</summary>
    public static string LogsDir => Path.Combine(AppDataDir, "logs");

    /// <summary>The log the core writes.</summary>
    public static string CoreLog => Path.Combine(LogsDir, "core.log");

    /// <summary>Makes the app's data directory and the core's data directory in it.</summary>
    /// <remarks>Both are made readable, writable and searchable by the user only.</remarks>
    public static void PrepareAppDataDir() => LinuxDaemonHost.PrepareDataDir(CoreDataDir);
}
