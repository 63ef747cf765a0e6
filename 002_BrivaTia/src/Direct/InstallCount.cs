using System.Runtime.InteropServices;
using System.Windows;
using BrivaTia.Foundation;

namespace BrivaTia.Direct;

/// <summary>
/// The install count of the Windows app: 003's <see cref="InstallCounter"/> over the preferences,
/// counted under the id Settings shows (<see cref="InstallationIdSettings"/>).
/// </summary>
public sealed class InstallCount : IInstallCountSettings
{
    public const string Product = "beam";

    private static InstallCounter? s_counter;

    public bool Enabled => Preferences.Shared.CountInstallation;

    /// <summary>The installation id, made on first use as Settings makes it.</summary>
    public string Install
    {
        get => Preferences.Shared.InstallId ??= Guid.NewGuid().ToString("N");
        set => Preferences.Shared.InstallId = value;
    }

    /// <summary>The day last counted; the counter's thread hands the new day to the UI thread to store.</summary>
    public string LastSentDay
    {
        get => Preferences.Shared.InstallCountDay ?? "";
        set => Application.Current?.Dispatcher.BeginInvoke(() => Preferences.Shared.InstallCountDay = value);
    }

    public InstallCountRequest Request() =>
        InstallCountRequest.From(Install, Product, "windows", AppInfo.Version, RuntimeInformation.OSDescription);

    /// <summary>Creates and starts the counter once, unless this run doesn't count (<see cref="InstallCounter.CountsHere"/>).</summary>
    public static void Start()
    {
        if (s_counter is not null || !InstallCounter.CountsHere) return;
        var settings = new InstallCount();
        s_counter = new InstallCounter(new HttpInstallCountTransport(), settings.Request, settings);
        s_counter.Start();
    }

    /// <summary>Settings tells us the switch moved.</summary>
    public static void SwitchChanged() => s_counter?.SwitchChanged();

    public static void Stop()
    {
        s_counter?.Dispose();
        s_counter = null;
    }
}
