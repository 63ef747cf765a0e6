using BrivaTia.Client;
using BrivaTia.Client.Daemon;
using BrivaTia.Client.Local;

namespace BrivaTia.WindowsHost;

/// <summary>Turns an invocation's arguments into the service the app talks to.</summary>
public static class BeamServices
{
    /// <summary>A fake service for <c>--fake</c> (matched exactly, anywhere), the daemon-backed one otherwise.</summary>
    public static IBeamService Create(IReadOnlyList<string> args)
    {
        foreach (var arg in args)
            if (string.Equals(arg, "--fake", StringComparison.Ordinal))
                return new FakeBeamService();
        return ForApp(args);
    }

    /// <summary>Options for this package: its client name, with everything else defaulted.</summary>
    public static DaemonClientOptions Defaults { get; } = new() { ClientName = "BrivaTia for Windows" };

    /// <summary>
    /// The service for an app-level invocation: the data directories made, the daemon resolved from
    /// the arguments and the directory beside the app, logging to the core log.
    /// </summary>
    public static BeamService ForApp(IReadOnlyList<string> args, DaemonClientOptions? options = null)
    {
        BeamPaths.PrepareAppDataDir();
        var launch = DaemonLaunch.Resolve(args, AppContext.BaseDirectory, BeamPaths.CoreDataDir);
        var log = new BeamLog(BeamPaths.CoreLog);
        return new BeamService(new WindowsDaemonHost(launch), options ?? Defaults, log, true);
    }

    /// <summary>
    /// After StartAsync: whether the core refused to start because another copy already holds its
    /// port or data directory.
    /// </summary>
    public static bool IsAlreadyRunning(IBeamService service) =>
        service.CoreError?.Code == ErrorCodes.AlreadyRunning;
}
