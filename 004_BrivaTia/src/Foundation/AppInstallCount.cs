using Avalonia.Threading;
using BrivaTia.Direct;
using BrivaTia.Platform;

namespace BrivaTia.Foundation;

/// <summary>The install count for this product.</summary>
public static class AppInstallCount
{
    public const string Product = "beam";

    /// <summary>
    /// Cached after the first read, so the machine-id files are read at most once per run.
    /// </summary>
    private static string? s_id;

    /// <summary>True once <see cref="Start"/> has created the counter.</summary>
    public static bool Started => s_counter is not null;
    /// <summary>The installation id: derived from the machine id, else a random id kept in the preferences.</summary>
    public static string Id => s_id ??= InstallationId.For(Product, () =>
    {
        // Only reached when no machine id is found.
        var prefs = Preferences.Shared;
        // Assigned only while the preference is null, so the random id stays stable across runs
        // once saved.
        return prefs.InstallId ??= Guid.NewGuid().ToString();
    });

    public static InstallCountRequest Request() =>
        InstallCountRequest.From(Id, Product, "linux", AppInfo.Version, OsRelease.Describe());

    private static InstallCounter? s_counter;

    /// <summary>
    /// Creates and starts the counter once, against <see cref="Preferences.Shared"/>, unless this run
    /// doesn't count. The day last counted is written back on the UI thread.
    /// </summary>
    public static void Start()
    {
        // Calling this again is a no-op. After Stop clears the counter, a fresh one can be
        // started.
        if (s_counter is not null || !InstallCounter.CountsHere)
            return;
        // The switch and the last day are read from preferences on each call, so later changes are
        // seen. The day is written only through the UI dispatcher.
        s_counter = new InstallCounter(
          Transport,
          Request,
          () => Preferences.Shared.CountInstallation,
          () => Preferences.Shared.InstallCountDay,
          day => Dispatcher.UIThread.Post(() => Preferences.Shared.InstallCountDay = day));
        s_counter.Start();
    }

    /// <summary>Settings tells us the switch moved.</summary>
    public static void SwitchChanged() => s_counter?.SwitchChanged();

    /// <summary>Swaps in a fake, for tests. BELSAREL_UPDATE_ORIGIN moves the count with the update
    /// checks: the default address's path, under that origin.</summary>
    public static IInstallCountTransport Transport { get; set; } = new HttpInstallCountTransport(address:
        Updater.Origin is { } origin ? new Uri(origin, HttpInstallCountTransport.DefaultAddress.AbsolutePath) : null);

    public static void Stop()
    {
        // Disposing and then clearing lets a later Start build a new counter.
        s_counter?.Dispose();
        s_counter = null;
    }
}
