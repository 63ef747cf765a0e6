/*
 * Drives a single pairing window from the model's service events and from user actions. The
 * constructor subscribes to the service's pairing events: a verify event or an incoming request
 * opens or reuses the window, while finish, update, peer and code events are passed on only if a
 * window already exists. Window() is the one place that creates the window, and it replaces the
 * window once it is closing or closed. Each public action goes through Window() before calling a
 * view method.
 */
using System.Windows;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;

namespace BrivaTia.Pairing;

public sealed class PairingFlow
{
    private readonly BeamModel _model;

    public static PairingFlow? Shared { get; set; }

    public Action<string>? Notify { get; set; }

    private PairingWindow? _window;

    public PairingFlow(BeamModel model)
    {
        _model = model;
        var service = model.Service;
        service.PairingRequested += (_, r) => OnRequest(r);
        // Comparison values open the window if needed, unlike the later events, which are dropped
        // when there is no window.
        service.PairingVerify += (_, v) => Window(null).ShowCompare(v);
        service.PairingFinished += (_, r) => _window?.ShowResult(r);
        service.PairingUpdated += (_, u) => _window?.OnUpdate(u);
        service.PairingPeerKnown += (_, p) => _window?.OnPeer(p);
        service.PairingCodeReceived += (_, c) => _window?.OnCode(c);
    }

    internal BeamModel Model => _model;
    internal PairingWindow? Current => _window is { } w && !WindowClosing.IsClosed(w) ? w : null;

    internal PairingWindow Window(Window? owner)
    {
        if (_window == null || WindowClosing.IsClosingOrClosed(_window))
        {
            var created = new PairingWindow(this);
            _window = created;
            // The field is cleared only if this window is still the current one, so a late Closed
            // event from a replaced window cannot drop its successor.
            created.Closed += (_, _) => { if (ReferenceEquals(_window, created)) _window = null; };
            // If the given owner yields none, the app's main window is used as owner.
            if ((WindowClosing.Owner(owner) ?? WindowClosing.Owner(Main.MainWindow.Current)) is { } main)
            {
                _window.Owner = main;
                _window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
        if (!_window.IsVisible) WindowHelpers.Present(_window);
        return _window;
    }

    public void AddDevice(Window owner)
    {
        var w = Window(owner);
        w.KeepFindable();
        w.ShowAdd();
    }

    public void PairNearby(Window owner, NearbyDevice device) => Window(owner).StartNearby(device);
    public void CreateInvitation(Window owner) => Window(owner).ShowInvitation();
    public void SendToGuest(Window? owner = null) => Window(owner).ShowGuestIntro();
    public void JoinAsGuest(Window owner) => Window(owner).ShowGuestJoin();
    public void Repair(Window owner, TrustedDevice device) => Window(owner).StartRepair(device);

    private void OnRequest(PairingRequest request)
    {
        // A notification is raised only when neither the application's main window nor
        // Main.MainWindow.Current is active; the request is shown in the window either way.
        if (Application.Current?.MainWindow is not { } frontmost || !frontmost.IsActive)
            if (Main.MainWindow.Current?.IsActive is not true)
                Notify?.Invoke(request.Guest ? T.Format("guest.request.title", request.PeerName) : T.Format("request.notification", request.PeerName));
        Window(null).ShowRequest(request);
    }

}
