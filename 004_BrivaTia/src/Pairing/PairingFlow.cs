using Avalonia.Controls;
using BrivaTia.Client;
using BrivaTia.ViewModels;
using BrivaTia.Views;

namespace BrivaTia.Pairing;

/// <summary>
/// The one pairing window and the service's pairing events. Requests and comparisons open the
/// window; the other events reach only a window that is open. Guest pairings are GuestFlow's.
/// </summary>
public sealed class PairingFlow : IDisposable
{
    private readonly MainViewModel _model;
    private PairingWindow? _window;

    public static PairingFlow? Shared { get; set; }

    public PairingFlow(MainViewModel model)
    {
        _model = model;
        var service = model.Service;
        service.PairingRequested += OnRequest;
        service.PairingVerify += OnVerify;
        service.PairingFinished += OnFinished;
        service.PairingUpdated += OnUpdated;
        service.PairingCodeReceived += OnCode;
        service.PairingPeerKnown += OnPeer;
    }

    internal MainViewModel Model => _model;
    internal IBeamService Service => _model.Service;

    /// <summary>The open window, or null once it has closed.</summary>
    public PairingWindow? Current => _window is { IsClosed: false } w ? w : null;

    /// <summary>Shows the window, raising an open one rather than building another.</summary>
    internal PairingWindow Window(Window? owner)
    {
        if (_window is not { IsClosed: false })
        {
            var window = _window = new PairingWindow(this);
            // Compared by identity, so a late Closed from an older window cannot clear a newer one.
            window.Closed += (_, _) => { if (ReferenceEquals(_window, window)) _window = null; };
        }
        DialogKit.Present(_window, owner ?? MainWindow.Shared);
        return _window;
    }

    /// <summary>The add list, with this computer findable while the window is open.</summary>
    public void AddDevice(Window? owner)
    {
        var window = Window(owner);
        window.KeepFindable();
        window.ShowAdd();
    }

    public void StartNearby(Window? owner, NearbyDevice device) => Window(owner).StartNearby(device);
    public void StartRepair(Window? owner, DeviceItem device) => Window(owner).StartRepair(device);
    public void ShowInvitation(Window? owner) => Window(owner).ShowInvitation();

    private void OnRequest(object? sender, PairingRequest request)
    {
        if (!request.Guest) Window(null).ShowRequest(request);
    }

    private void OnVerify(object? sender, PairingVerification verify)
    {
        if (!verify.Guest) Window(null).ShowCompare(verify);
    }

    private void OnFinished(object? sender, PairingResult result) => Current?.ShowResult(result);
    private void OnUpdated(object? sender, PairingUpdate update) => Current?.OnUpdate(update);
    private void OnCode(object? sender, PairingCode code) => Current?.OnCode(code);
    private void OnPeer(object? sender, PairingPeer peer) => Current?.OnPeer(peer);

    public void Dispose()
    {
        var service = _model.Service;
        service.PairingRequested -= OnRequest;
        service.PairingVerify -= OnVerify;
        service.PairingFinished -= OnFinished;
        service.PairingUpdated -= OnUpdated;
        service.PairingCodeReceived -= OnCode;
        service.PairingPeerKnown -= OnPeer;
        Current?.Close();
    }
}
