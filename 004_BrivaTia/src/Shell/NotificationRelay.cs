/*
 * Subscribes to three events on the beam service when constructed and turns each one into a call
 * to the show callback, always with the title "BrivaTia" and a localized message. Pairing requests
 * always notify. Offers notify unless they were auto-accepted or the request preference is off.
 * Transfer updates notify only when a transfer's state differs from the one last recorded and
 * Message returns text for it. Dispose removes the three handlers.
 */
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using BrivaTia.ViewModels;

namespace BrivaTia.Shell;

/// <summary>
/// Turns core events that the user asked about into notifications, with the
/// preferences applied.
/// </summary>
public sealed class NotificationRelay : IDisposable
{
    readonly IBeamService _service;
    readonly Func<string, string, Task> _show;
    /// <summary>
    /// Last state recorded per transfer id; this class only adds or overwrites entries and never
    /// removes them.
    /// </summary>
    readonly Dictionary<string, TransferState> _seen = [];

    public NotificationRelay(IBeamService service, Func<string, string, Task> show)
    {
        _service = service; _show = show;
        // Seeding before subscribing means a transfer already in, say, Completed raises nothing
        // when a later update repeats Completed.
        foreach (var transfer in service.Transfers) _seen[transfer.TransferId] = transfer.State;
        _service.PairingRequested += OnPairingRequested;
        _service.OfferReceived += OnOfferReceived;
        _service.TransferUpdated += OnTransferUpdated;
    }

    /// <summary>
    /// No preference gates this, unlike the other two handlers.
    /// </summary>
    void OnPairingRequested(object? sender, PairingRequest request)
        => _show("BrivaTia", Strings.Format("request.notification", request.PeerName));

    void OnOfferReceived(object? sender, TransferOffer offer)
    {
        if (offer.AutoAccepted || !Preferences.Shared.NotifyRequests) return;
        _show("BrivaTia", Strings.Format(offer.Transfer.Kind == TransferKind.Text
            ? "text.offer.title" : "receive.notification", offer.Transfer.DeviceName));
    }

    void OnTransferUpdated(object? sender, TransferInfo transfer)
    {
        // The new state is stored before the comparison, so a transfer seen for the first time
        // always goes on to Message.
        var seen = _seen.TryGetValue(transfer.TransferId, out var before);
        _seen[transfer.TransferId] = transfer.State;
        // Example: Running then Completed notifies once; a second Completed update returns here.
        if (seen && before == transfer.State) return;
        if (Message(transfer) is not { } text) return;
        // With NotifyNames on, a file transfer reads "name: message"; text transfers never get the
        // prefix.
        _show("BrivaTia", Preferences.Shared.NotifyNames && transfer.Kind != TransferKind.Text
            ? TransfersViewModel.Name(transfer) + ": " + text : text);
    }

    /// <summary>
    /// Arms are tried in order and the first match wins, so a received text completion gets its own
    /// message before the general completion arm. NeedsAttention that EndedHere returns null before
    /// the attention arm is reached; Failed skips that check. Null means no notification.
    /// </summary>
    public static string? Message(TransferInfo transfer) => transfer.State switch
    {
        TransferState.Completed when Preferences.Shared.NotifyCompleted && transfer.Kind == TransferKind.Text && transfer.Direction == TransferDirection.Receive
            => Strings.Format("text.notification", transfer.DeviceName),
        TransferState.Completed when Preferences.Shared.NotifyCompleted
            => Strings.Format(transfer.Direction == TransferDirection.Receive ? "receive.done.notification" : "sent.done.notification", transfer.DeviceName),
        TransferState.NeedsAttention when TransfersViewModel.EndedHere(transfer) => null,
        TransferState.Failed or TransferState.NeedsAttention when Preferences.Shared.NotifyAttention
            => Strings.Get("attention.notification"),
        _ => null,
    };

    public void Dispose()
    {
        _service.PairingRequested -= OnPairingRequested;
        _service.OfferReceived -= OnOfferReceived;
        _service.TransferUpdated -= OnTransferUpdated;
    }
}
