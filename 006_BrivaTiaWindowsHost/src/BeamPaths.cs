namespace BrivaTia.WindowsHost;

/// <summary>Where the Windows app lives on disk (%LOCALAPPDATA%\BrivaTia).</summary>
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

    /// <summary>Makes the app's data, core and logs directories (ACLs are inherited from the user profile).</summary>
    public static void PrepareAppDataDir()
    {
        Directory.CreateDirectory(CoreDataDir);
        Directory.CreateDirectory(LogsDir);
    }
}
