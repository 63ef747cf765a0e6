using BrivaTia.Client;
using BrivaTia.ViewModels;
using BrivaTia.Views;

namespace BrivaTia.Guests;

// The desktop's guest experience: one small window carrying "let someone send me files",
// "send to a guest", the pairing conversation, and the managed session. Everything it shows
// comes from the daemon - the window only renders what the daemon reports and sends back the
// handful of decisions the user makes, so the state survives the window closing.
public sealed class GuestFlow : IDisposable
{
    private readonly MainViewModel _model;
    private GuestWindow? _window;

    public static GuestFlow? Shared { get; set; }

    /// <summary>
    /// The flow listens for the daemon's events even while no window is open. Dispose must detach
    /// every handler attached here.
    /// </summary>
    public GuestFlow(MainViewModel model)
    {
        _model = model;
        var service = model.Service;
        service.PairingRequested += OnRequest;
        service.PairingVerify += OnVerify;
        service.PairingFinished += OnFinished;
        service.PairingUpdated += OnUpdated;
        service.PairingCodeReceived += OnCode;
        service.GuestUpdated += OnGuestUpdated;
        service.GuestEnded += OnGuestEnded;
        service.TransferUpdated += OnTransfer;
    }

    internal MainViewModel Model => _model;
    internal IBeamService Service => _model.Service;

    /// <summary>
    /// Null once the window has closed. Handlers that go through Current then do nothing, and the
    /// daemon still holds the state.
    /// </summary>
    public GuestWindow? Current => _window is { IsClosed: false } w ? w : null;

    // Shows the window, turning up an open one rather than restarting it mid-session. One
    // window for both pairing and the session, on purpose: a guest using the desktop app has
    // one thing in front of them, not two.
    internal GuestWindow Window(Avalonia.Controls.Window? owner)
    {
        if (_window is not { IsClosed: false })
        {
            var window = _window = new GuestWindow(this);
            // The closed window is compared by identity, so a late Closed from an older window
            // cannot clear a newer one.
            window.Closed += (_, _) => { if (ReferenceEquals(_window, window)) _window = null; };
        }
        // This runs for an existing window too, bringing it forward. With no owner it falls back
        // to the main window.
        DialogKit.Present(_window, owner ?? MainWindow.Shared);
        return _window;
    }

    // Starts sending to a guest, unless the window is already in the middle of something.
    public void SendToGuest(Avalonia.Controls.Window? owner)
    {
        var window = Window(owner);
        // The window is still surfaced when busy. Only the intro is withheld, so a pairing or
        // session in progress is not replaced.
        if (!window.IsBusy) window.ShowIntro(null);
    }

    // "I received an invite link": joins someone else as their guest, unless the window is
    // already in the middle of something.
    public void JoinAsGuest(Avalonia.Controls.Window? owner)
    {
        var window = Window(owner);
        if (!window.IsBusy) window.ShowJoin(null);
    }

    private void OnRequest(object? sender, PairingRequest request)
    {
        // Non-guest pairing requests are ignored here.
        if (!request.Guest) return;
        // Unlike the handlers below, a guest request opens the window even if it was closed.
        Window(null).ShowRequest(request);
    }

    private void OnVerify(object? sender, PairingVerification verify)
    {
        if (verify.Guest) Window(null).ShowCompare(verify);
    }

    private void OnFinished(object? sender, PairingResult result)
        => Current?.ShowResult(result);

    private void OnUpdated(object? sender, PairingUpdate update)
        => Current?.OnUpdate(update);

    private void OnCode(object? sender, PairingCode code)
        => Current?.OnCode(code);

    private void OnGuestUpdated(object? sender, GuestSession session)
    {
        // The window's own session is served first. Only a session it is not following is
        // considered for restoring.
        if (Current is { } window && window.Follows(session))
        {
            window.ShowSession(session);
            return;
        }
        // A session the daemon already has when the desktop talks again: show it, rather than
        // leaving the person to discover it some other way.
        if (session?.State == GuestState.Ready && session.Restored && Current?.IsBusy != true)
            Window(null).ShowSession(session);
    }

    private void OnGuestEnded(object? sender, GuestEnd end)
        => Current?.OnEnded(end);

    private void OnTransfer(object? sender, TransferInfo transfer)
    {
        if (transfer.Guest) Current?.OnTransfer(transfer);
    }

    public void Close() => Current?.CloseQuietly();

    public void Dispose()
    {
        // This relies on Service being the same instance the constructor subscribed to.
        var service = _model.Service;
        service.PairingRequested -= OnRequest;
        service.PairingVerify -= OnVerify;
        service.PairingFinished -= OnFinished;
        service.PairingUpdated -= OnUpdated;
        service.PairingCodeReceived -= OnCode;
        service.GuestUpdated -= OnGuestUpdated;
        service.GuestEnded -= OnGuestEnded;
        service.TransferUpdated -= OnTransfer;
        // The window is closed only after the handlers are detached, so no event can reopen it.
        Current?.CloseQuietly();
    }
}
