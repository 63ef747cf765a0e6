using System.Collections.Generic;
using System.Runtime.Versioning;
using BrivaTia.Client;
using BrivaTia.Client.Daemon;
using BrivaTia.Client.Local;

namespace BrivaTia.LinuxHost;

/// <summary>Turns an invocation's arguments into the service the app talks to.</summary>
[SupportedOSPlatform("linux")]
public static class BeamServices
{
    /// <summary>
    /// The service for these arguments: a fake one for <c>--fake</c>, the app's daemon-backed
    /// service otherwise.
    /// </summary>
    public static IBeamService Create(IReadOnlyList<string> args)
    {
        // "--fake" is matched exactly and ordinally, anywhere in the arguments. A fake service is
        // returned before any directory is made.
        foreach (var arg in args)
        if (string.Equals(arg, "--fake", StringComparison.Ordinal))
            return new FakeBeamService();

        return ForApp(args);
    }

    /// <summary>Options for this package: its client name, with everything else defaulted.</summary>
    public static DaemonClientOptions Defaults { get; } = new() { ClientName = "BrivaTia for Linux" };

    /// <summary>The service for an app-level invocation.</summary>
    /// <remarks>
    /// Prepares the app's data directory, resolves the daemon from the arguments and the
    /// directory beside the app, and logs on the core log in the app's logs directory.
    /// </remarks>
    public static BeamService ForApp(IReadOnlyList<string> args, DaemonClientOptions? options = null)
    {
        // The data directories exist before the launch is resolved against the core's data
        // directory.
        BeamPaths.PrepareAppDataDir();
        var launch = DaemonLaunch.Resolve(args, AppContext.BaseDirectory, BeamPaths.CoreDataDir);
        // The log sits under LogsDir, which PrepareAppDataDir does not make.
        var log = new BeamLog(BeamPaths.CoreLog);
        return new BeamService(new LinuxDaemonHost(launch), options ?? Defaults, log, true);
    }
}
