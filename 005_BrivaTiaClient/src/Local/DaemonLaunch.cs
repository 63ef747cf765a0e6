namespace BrivaTia.Client.Local;

/// <summary>The core command as the local runtime starts it.</summary>
/// <param name="PrefixArguments">
/// Arguments put before the core's own - only `dotnet beam-cored.dll` uses them, so one
/// build can be run straight from `dotnet run` locations and never needs the apphost.
/// </param>
public sealed record DaemonLaunch
{
    public static string BinaryName =>
        OperatingSystem.IsWindows() ? "beam-cored.exe" : "beam-cored";

    public required string FileName { get; init; }
    public IReadOnlyList<string> PrefixArguments { get; init; } = Array.Empty<string>();
    public required string DataDir { get; init; }
    public string KeyStore { get; init; } = "os";
    public string? KeyFile { get; init; }
    public string? Bind { get; init; }

    /// <summary>The full argument list: prefix first, then the core's own.</summary>
    public IReadOnlyList<string> Arguments()
    {
        // Prefix first, so `dotnet beam-cored.dll` receives the DLL path before the core's
        // options.
        var list = new List<string>(PrefixArguments) { "--data-dir", DataDir, "--key-store", KeyStore };
        if (KeyFile != null) { list.Add("--key-file"); list.Add(KeyFile); }
        if (Bind != null) { list.Add("--bind"); list.Add(Bind); }
        return list;
    }

    public static DaemonLaunch Resolve(IReadOnlyList<string> args, string appDir, string defaultDataDir)
    {
        // Case-insensitive; the first match wins, and a name in the last position with no value is
        // ignored.
        static string? Option(IReadOnlyList<string> a, string name)
        {
            for (var i = 0; i + 1 < a.Count; i++)
                if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            return null;
        }
        return new DaemonLaunch
        {
            FileName = Path.GetFullPath(Option(args, "--core") ?? Path.Combine(appDir, BinaryName)),
            DataDir = Path.GetFullPath(Option(args, "--data-dir") ?? defaultDataDir),
        };
    }
}
