using System.Net.NetworkInformation;
using BrivaTia.Client;

namespace BrivaTia.WindowsHost;

/// <summary>
/// Tells a running core that the network changed or the machine woke from sleep.
/// </summary>
/// <remarks>
/// Changes within the quiet window are told once, with the last reason. The app notices resumes
/// itself (SystemEvents.PowerModeChanged) and reports them through <see cref="Notify"/>.
/// </remarks>
public sealed class NetworkWatcher : IDisposable
{
    private readonly IBeamService _service;
    private readonly TimeSpan _quiet;
    private readonly object _lock = new();
    private System.Threading.Timer? _timer;
    private string _reason = "";
    private bool _disposed;
    private int _sent;

    /// <summary>Starts watching with the quiet window, two seconds unless given.</summary>
    /// <param name="listen">Whether to subscribe to NetworkChange: without it, only <see cref="Notify"/> raises a remark.</param>
    public NetworkWatcher(IBeamService service, TimeSpan? quiet = null, bool listen = true)
    {
        _service = service;
        _quiet = quiet ?? TimeSpan.FromSeconds(2);
        if (!listen) return;
        NetworkChange.NetworkAddressChanged += OnAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
    }

    /// <summary>Remarks that reached a core.</summary>
    public int Sent { get { lock (_lock) return _sent; } }

    private void OnAddressChanged(object? sender, EventArgs e) => Notify("address changed");
    private void OnAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        => Notify(e.IsAvailable ? "network available" : "network unavailable");

    /// <summary>Remarks one change; the timer restarts on every call, so the window's last reason is sent.</summary>
    public void Notify(string reason)
    {
        lock (_lock)
        {
            if (_disposed) return;
            _reason = reason;
            _timer ??= new System.Threading.Timer(_ => Fire());
            _timer.Change(_quiet, Timeout.InfiniteTimeSpan);
        }
    }

    private void Fire()
    {
        string reason;
        lock (_lock)
        {
            if (_disposed) return;
            reason = _reason;
        }
        // Only a running core is told.
        if (_service.State != CoreState.Ready) return;
        _ = SendAsync(reason);
    }

    private async Task SendAsync(string reason)
    {
        try
        {
            await _service.NetworkChangedAsync("windows: " + reason);
            lock (_lock) _sent++;
        }
        catch (BeamException)
        {
            // Stopped between the check and the send, or the connection dropped.
        }
    }

    public void Dispose()
    {
        NetworkChange.NetworkAddressChanged -= OnAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _timer?.Dispose();
        }
    }
}
