using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using BrivaTia.Client;
using Tmds.DBus.Protocol;

namespace BrivaTia.LinuxHost;

/// <summary>
/// Tells a running core that the network changed or the machine woke from sleep.
/// </summary>
/// <remarks>
/// Changes within the quiet window are told once, with the last reason.
/// </remarks>
[SupportedOSPlatform("linux")]
public sealed class NetworkWatcher : IDisposable
{
    private readonly IBeamService _service;
    private readonly TimeSpan _quiet;
    private System.Threading.Timer? _timer;
    private bool _disposed;

    // Resumes are noticed from logind's PrepareForSleep(false) on the system bus. The
    // connection is held for the watcher's life and disposed with it.
    private readonly object _lock = new();
    private string _reason = "";
    private DBusConnection? _system;
    private IDisposable? _sleepWatch;
    /// <summary>
    /// Counts only sends that completed, and is read and written under _lock.
    /// </summary>
    private int _sent;

    /// <summary>Whether the system bus watch is up: resumes are noticed only then.</summary>
    public Task<bool> SleepWatch { get; } = Task.FromResult(false);

    /// <summary>Starts watching with the quiet window, two seconds unless given.</summary>
    /// <param name="listen">Whether to subscribe to anything: without it, only <see cref="Notify"/> raises a remark.</param>
    public NetworkWatcher(IBeamService service, TimeSpan? quiet = null, bool listen = true)
    {
        _service = service;
        _quiet = quiet ?? TimeSpan.FromSeconds(2);
        if (!listen) return;
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
        SleepWatch = WatchSleepAsync();
    }
    /// <summary>Remarks that reached a core.</summary>
    public int Sent { get { lock (_lock) return _sent; } }

    private void OnAddressChanged(object? sender, EventArgs e) => Notify("address changed");
    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        => Notify(e.IsAvailable ? "network available" : "network unavailable");

    /// <summary>Remarks one change, for the whole quiet window after it.</summary>
    public void Notify(string reason)
    {
        lock (_lock)
        {
            if (_disposed) return;
            _reason = reason;
            // Created without a due time. The Change below is what arms it.
            _timer ??= new System.Threading.Timer(_ => Fire());
            // Restarted on every call: the remark is the window's last word.
            _timer.Change(_quiet, System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    private void Fire()
    {
        string reason;
        lock (_lock)
        {
            // A callback that fires after Dispose sends nothing.
            if (_disposed) return;
            reason = _reason;
        }
        // Only a running core is told.
        if (_service.State != CoreState.Ready) return;
        // Not awaited. SendAsync catches BeamException, so a send that fails for that reason ends
        // quietly.
        _ = SendAsync(reason);
    }

    private async Task SendAsync(string reason)
    {
        try
        {
            await _service.NetworkChangedAsync("linux: " + reason);
            lock (_lock) _sent++;
        }
        catch (BeamException)
        {
            // Stopped between the check and the send, or the connection dropped.
        }
    }

    /// <summary>Watches the system bus's logind for resumes. Connecting or subscribing failing leaves <see cref="SleepWatch"/> false.</summary>
    private async Task<bool> WatchSleepAsync()
    {
        DBusConnection? connection = null;
        try
        {
            var address = DBusAddress.System;
            // Without a system bus address, resumes go unnoticed and SleepWatch is false.
            if (address is null) return false;
            connection = new DBusConnection(address);
            await connection.ConnectAsync();
            var watch = await connection.WatchSignalAsync(
                "org.freedesktop.login1", "/org/freedesktop/login1",
                "org.freedesktop.login1.Manager", "PrepareForSleep",
                (message, _) => message.GetBodyReader().ReadBool(),
                signal =>
                {
                    // PrepareForSleep(true) is the sleep itself; (false) follows a resume.
                    if (signal.HasValue && !signal.Value) Notify("woke from sleep");
                },
                ObserverFlags.None, false);
            lock (_lock)
            {
                // If Dispose ran while this was connecting, it found nothing to dispose. The watch
                // and connection are therefore disposed here.
                if (!_disposed)
                {
                    _system = connection;
                    _sleepWatch = watch;
                    return true;
                }
            }
            watch.Dispose();
            connection.Dispose();
            return false;
        }
        catch (Exception)
        {
            // A failed connect or subscribe disposes whatever connection was made.
            connection?.Dispose();
            return false;
        }
    }

    public void Dispose()
    {
        // Unsubscribing comes before the disposed check, and repeating it on a second Dispose does
        // no harm.
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
        IDisposable? watch;
        DBusConnection? connection;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            // A callback already past this point sees _disposed and returns.
            _timer?.Dispose();
            watch = _sleepWatch;
            connection = _system;
        }
        // Disposed outside the lock, so a signal handler calling Notify cannot block on it.
        watch?.Dispose();
        connection?.Dispose();
    }
}
