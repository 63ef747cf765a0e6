using BrivaTia.Client.Daemon;

namespace BrivaTia.Client;

/// <summary>
/// Contract between the UI and the core client: properties hold the last known values, and the
/// paired async calls ask the core again.
/// </summary>
public interface IBeamService : IAsyncDisposable
{
    // Lifecycle
    CoreState State { get; }
    /// <summary>
    /// Set when the core fails to run; CoreState alone does not say why.
    /// </summary>
    BeamError? CoreError { get; }
    BeamStatus Status { get; }
    Activity Activity { get; }
    IReadOnlyList<TrustedDevice> Devices { get; }
    IReadOnlyList<NearbyDevice> Nearby { get; }
    IReadOnlyList<TransferInfo> Transfers { get; }
    /// <summary>
    /// Guards the pairing-code calls below; a core without support can refuse them.
    /// </summary>
    bool SupportsPairingCode { get; }
    PairingCode? ActivePairingCode { get; }
    /// <summary>
    /// StopAsync and RestartAsync act on the same core process StartAsync starts.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync();
    Task RestartAsync(CancellationToken ct = default);

    /// <summary>The identity was started afresh because the key in its store would not open
    /// (<see cref="ErrorCodes.KeyMissing"/>). Stays true for as long as those keys are wrong, so a
    /// dialog asking again gives the same answer instead of the daemon's own from the last attempt.</summary>
    bool IdentityReset { get; }

    /// <summary>Start again with a fresh identity after the key would not open. Without this, every
    /// start refuses to guess the key, which removes the one way back once there is nothing to
    /// decrypt the store with, and the old path was for a dialog to call the raw start itself.</summary>
    Task StartWithNewIdentityAsync(bool keepDevices, CancellationToken ct = default);

    /// <summary>Set the identity aside and start again with a fresh one. The service sets the old one
    /// aside first, because a restart that failed after that start did nothing would leave you
    /// unable to reach anything while it still looked fine and connected. The result says whether
    /// the daemon kept the old one itself, which a start that throws on someone else's core can't.</summary>
    Task<IdentityResetResult> ResetIdentityAsync(bool keepDevices, CancellationToken ct = default);
    event EventHandler<CoreState>? StateChanged;
    /// <summary>
    /// The string argument carries the waiting message to show to the user.
    /// </summary>
    event EventHandler<string>? KeyStoreWaiting;

    // Device status
    Task<BeamStatus> GetStatusAsync(CancellationToken ct = default);
    Task<Activity> GetActivityAsync(CancellationToken ct = default);

    Task<CryptoInfo> GetCryptoInfoAsync(CancellationToken ct = default);
    Task<Diagnostics> GetDiagnosticsAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the same Diagnostics type as GetDiagnosticsAsync, filled from asking the reflector.
    /// </summary>
    Task<Diagnostics> AskReflectorAsync(CancellationToken ct = default);

    /// <summary>Fires when the core publishes a fresh snapshot, which is the same set of places an
    /// activity change publishes the cheap facts, so a screen keeping a snapshot waits on one
    /// channel rather than on its own timer.</summary>
    event EventHandler<Diagnostics>? DiagnosticsUpdated;

    /// <summary>The last port-mapping result the core published, or why there is none yet.</summary>
    PortMapping? PortMapping { get; }

    /// <summary>The current result, asking only when nothing has arrived: a screen showing a
    /// standing-by mapping should be able to ask for it without also asking for everything else
    /// diagnostics returns at once.</summary>
    Task<PortMapping> GetPortMappingAsync(CancellationToken ct = default);
    /// <summary>
    /// Raised each time the core publishes a mapping result, even when it is unchanged.
    /// </summary>
    event EventHandler<PortMapping>? PortMappingChanged;

    // Settings
    Task<BeamSettings> GetSettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the settings as they stand after the change, which can differ from what was asked.
    /// </summary>
    Task<BeamSettings> UpdateSettingsAsync(SettingsChange change, CancellationToken ct = default);
    event EventHandler<BeamStatus>? StatusChanged;
    event EventHandler<Activity>? ActivityChanged;

    // Devices
    Task<IReadOnlyList<TrustedDevice>> ListDevicesAsync(CancellationToken ct = default);
    Task RenameDeviceAsync(string deviceId, string name, CancellationToken ct = default);
    Task RevokeDeviceAsync(string deviceId, CancellationToken ct = default);
    Task SetDeviceRequireApprovalAsync(string deviceId, bool requireApproval, CancellationToken ct = default);
    Task SetDeviceReceivePolicyAsync(string deviceId, ReceivePolicy policy, CancellationToken ct = default);
    Task SetDeviceReceiveDirAsync(string deviceId, string directory, CancellationToken ct = default);
    Task SetDeviceAddressesAsync(string deviceId, IReadOnlyList<string> addresses, CancellationToken ct = default);
    /// <summary>
    /// Set replaces the whole address list, Add appends to it and Remove drops one address.
    /// </summary>
    Task AddDeviceAddressesAsync(string deviceId, IReadOnlyList<string> addresses, CancellationToken ct = default);
    Task RemoveDeviceAddressAsync(string deviceId, string address, CancellationToken ct = default);
    /// <summary>
    /// When addresses is null, the choice of addresses is left to the core.
    /// </summary>
    Task<string> CreateConnectionDetailsAsync(IReadOnlyList<string>? addresses = null, CancellationToken ct = default);
    Task<string> ApplyConnectionDetailsAsync(string details, CancellationToken ct = default);
    /// <summary>
    /// The result arrives later through DeviceChecked, not from this task.
    /// </summary>
    Task CheckDeviceAsync(string deviceId, CancellationToken ct = default);
    event EventHandler<DeviceCheck>? DeviceChecked;
    Task<RepairResult> RepairDeviceAsync(string deviceId, RepairWay way, CancellationToken ct = default);
    Task<IReadOnlyList<NearbyDevice>> ListNearbyAsync(CancellationToken ct = default);
    event EventHandler<IReadOnlyList<TrustedDevice>>? DevicesChanged;
    event EventHandler<IReadOnlyList<NearbyDevice>>? NearbyChanged;

    // Initial pairing
    Task<int> OpenPairingAsync(int? seconds = null, CancellationToken ct = default);
    Task ClosePairingAsync(CancellationToken ct = default);
    Task<Invitation> CreateInvitationAsync(int? seconds = null,
        IReadOnlyList<string>? addresses = null, CancellationToken ct = default);
    /// <summary>
    /// Each Pair call returns an id, to follow through the Pairing events or GetPairing.
    /// </summary>
    Task<string> PairWithInvitationAsync(string invitation, CancellationToken ct = default);
    Task<string> PairWithNearbyAsync(string shortId, CancellationToken ct = default);
    Task<string> PairWithAddressAsync(IReadOnlyList<string> addresses, CancellationToken ct = default);
    Task<PairingCode> CreatePairingCodeAsync(CancellationToken ct = default);
    Task CancelPairingCodeAsync(CancellationToken ct = default);
    Task<PairingCode?> GetPairingCodeAsync(CancellationToken ct = default);
    Task<string> PairWithCodeAsync(string code, CancellationToken ct = default);
    /// <summary>
    /// Approve answers an incoming request; Confirm answers whether the verification shown matches.
    /// </summary>
    Task ApprovePairingAsync(string pairingId, bool approve, CancellationToken ct = default);
    Task ConfirmPairingAsync(string pairingId, bool matches, CancellationToken ct = default);

    Task CancelPairingAsync(string pairingId, CancellationToken ct = default);
    event EventHandler<PairingUpdate>? PairingUpdated;
    event EventHandler<PairingRequest>? PairingRequested;
    event EventHandler<PairingVerification>? PairingVerify;
    event EventHandler<PairingResult>? PairingFinished;
    event EventHandler<PairingCode>? PairingCodeReceived;
    event EventHandler<PairingPeer>? PairingPeerKnown;

    PairingSession GetPairing(string pairingId);

    // Connection strategy
    Task ConnectNowAsync(string deviceId, CancellationToken ct = default);
    Task CancelConnectAsync(string deviceId, CancellationToken ct = default);
    Task<IReadOnlyList<DeviceConnection>> ListConnectionsAsync(CancellationToken ct = default);
    /// <summary>
    /// Keyed by device id, holding the latest update per device.
    /// </summary>
    IReadOnlyDictionary<string, ConnectUpdate> Connections { get; }
    IReadOnlyDictionary<string, DeviceReachability> ReachabilityByDevice { get; }
    /// <summary>
    /// Per-device view made up of path-specific availability, never one overall status.
    /// </summary>
    DeviceReachability GetReachability(string deviceId);
    event EventHandler<ConnectUpdate>? ConnectUpdated;
    event EventHandler<IReadOnlyDictionary<string, DeviceReachability>>? ReachabilityChanged;

    // Transfers
    Task<string> SendAsync(string deviceId, IReadOnlyList<string> paths,
        string? address = null, CancellationToken ct = default);
    /// <summary>
    /// Several targets in one call; when queue is true, unreachable targets can wait in the queue
    /// instead of failing.
    /// </summary>
    Task<SendResult> SendToAsync(IReadOnlyList<string> deviceIds, IReadOnlyList<string> paths,
        bool queue = true, CancellationToken ct = default);
    /// <summary>
    /// Null destination and collision rule leave those choices to the core or the device's policy.
    /// </summary>
    Task RespondOfferAsync(string transferId, bool accept, string? destination = null,
        CollisionRule? collisionRule = null, CancellationToken ct = default);
    Task CancelTransferAsync(string transferId, CancellationToken ct = default);
    Task PauseTransferAsync(string transferId, CancellationToken ct = default);
    Task ResumeTransferAsync(string transferId, CancellationToken ct = default);
    Task RetryTransferAsync(string transferId, CancellationToken ct = default);
    Task<IReadOnlyList<TransferInfo>> ListTransfersAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns how many finished transfers were removed.
    /// </summary>
    Task<int> ClearFinishedTransfersAsync(CancellationToken ct = default);
    Task RemoveTransferAsync(string transferId, CancellationToken ct = default);
    Task<IReadOnlyList<QueueJob>> ListQueueAsync(CancellationToken ct = default);

    /// <summary>Take a trustworthy view of the network now, for when it has changed ways and changed
    /// back before anything could be listed: the addresses list is refreshed and the core looks again.</summary>
    Task NetworkChangedAsync(string? reason = null, CancellationToken ct = default);

    // Queue
    IReadOnlyList<QueueJob> Jobs { get; }
    event EventHandler<IReadOnlyList<QueueJob>>? QueueChanged;
    event EventHandler<TransferOffer>? OfferReceived;
    event EventHandler<TransferInfo>? TransferUpdated;

    // Text
    /// <summary>Send text to trusted devices. Waiting to queue is a core life policy, never a property
    /// of this call, and it queues only where online delivery is refused, because an unreachable
    /// device must end a send rather than wait silently.</summary>
    Task<SendResult> SendTextAsync(IReadOnlyList<string> deviceIds, string text,
        TextKind? hint = null, bool fromClipboard = false, CancellationToken ct = default);
    /// <summary>
    /// Kept so older callers compile; the newer overload replaces the explicit queue flag.
    /// </summary>
    [Obsolete("Use SendTextAsync(deviceIds, text, hint, fromClipboard)")]
    Task<SendResult> SendTextAsync(IReadOnlyList<string> deviceIds, string text, TextKind kind, bool queue,
        CancellationToken ct = default);
    Task<TextPreview> PreviewTextAsync(string text, CancellationToken ct = default);
    Task<TextMessage> GetTextAsync(string transferId, CancellationToken ct = default);
    /// <summary>
    /// Null destination and name leave the choice of folder and file name to the core.
    /// </summary>
    Task<SavedText> SaveTextAsync(string transferId, string? destination = null, string? name = null,
        CancellationToken ct = default);
    /// <summary>
    /// Clipboard files are recorded with the Clipboard origin, and the page names them a copy.
    /// </summary>
    Task<SendResult> SendClipboardFilesAsync(IReadOnlyList<string> deviceIds, IReadOnlyList<string> paths,
        CancellationToken ct = default);
    event EventHandler<TextMessage>? TextReceived;

    // History
    Task<HistoryPage> ListHistoryAsync(HistoryQuery query, CancellationToken ct = default);
    /// <summary>
    /// Unpaged overload; the paged form also reports a total for HistoryTotal.
    /// </summary>
    Task<IReadOnlyList<HistoryEntry>> ListHistoryAsync(CancellationToken ct = default);
    Task RemoveHistoryEntryAsync(string entryId, CancellationToken ct = default);
    /// <summary>
    /// Returns how many entries were removed.
    /// </summary>
    Task<int> ClearHistoryAsync(CancellationToken ct = default);
    /// <summary>
    /// Sends the recorded item again; it gives a SendResult like a fresh send.
    /// </summary>
    Task<SendResult> RetryHistoryEntryAsync(string entryId, CancellationToken ct = default);
    event EventHandler<EventArgs>? HistoryChanged;

    /// <summary>How many items the whole history holds, as the last listing reported. Zero until a
    /// listing has said.</summary>
    int HistoryTotal { get; }

    // Quit
    Task<QuitCheck> PrepareQuitAsync(CancellationToken ct = default);

    // Guests (temporary, scoped hand-offs; never a group, and nothing they send lands by itself)
    Task<GuestInvitation> CreateGuestInvitationAsync(GuestVia via, int? seconds = null,
        IReadOnlyList<string>? addresses = null, CancellationToken ct = default);
    /// <summary>
    /// GuestJoin carries whichever way of joining was chosen.
    /// </summary>
    Task<string> JoinGuestAsync(GuestJoin way, CancellationToken ct = default);
    /// <summary>
    /// When endWhenDone is true, the session ends after this one send.
    /// </summary>
    Task<string> GuestSendFilesAsync(string sessionId, IReadOnlyList<string> paths, bool endWhenDone = true,
        CancellationToken ct = default);
    Task<string> GuestSendTextAsync(string sessionId, string text, TextKind? hint = null,
        bool fromClipboard = false, bool endWhenDone = true, CancellationToken ct = default);
    Task<IReadOnlyList<GuestSession>> ListGuestsAsync(CancellationToken ct = default);
    Task EndGuestSessionAsync(string sessionId, CancellationToken ct = default);
    Task ResumeGuestSessionAsync(string sessionId, CancellationToken ct = default);
    IReadOnlyList<GuestSession> GuestSessions { get; }
    event EventHandler<GuestSession>? GuestUpdated;
    event EventHandler<GuestEnd>? GuestEnded;
}
