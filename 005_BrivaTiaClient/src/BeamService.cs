/*
 * Adapts the daemon client to the BeamServiceBase surface. Most public operations send one named
 * request to the core through CallAsync and read the JSON reply with BeamJson. Many of them also
 * pass the result to a base-class On*, Set* or Note* hook, so that the shared state matches what
 * was just fetched. Events pushed by the core come in through OnEvent and are routed by name to
 * those same hooks. When the client reports a connection, OnConnectedAsync rebuilds that state
 * with a fixed series of calls before it declares the core Ready. Start, stop, restart and
 * identity reset also go through the client, and ResetIdentityAsync waits for a fresh start before
 * it returns.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrivaTia.Client;

/// <summary>
/// The service that talks to the core daemon through its client.
/// </summary>
public sealed class BeamService : BeamServiceBase
{
    /// <summary>
    /// The single channel to the core. Every request and all three event subscriptions go through
    /// it; it is created in the constructor and disposed in DisposeAsync.
    /// </summary>
    private readonly Daemon.DaemonClient _client;
    /// <summary>
    /// Never null: when no log is given, it falls back to BeamLog.None, so writes need no null
    /// checks.
    /// </summary>
    private readonly IBeamLog _log;
    /// <summary>
    /// Set only when the caller passed ownsLog and its log implements IDisposable; DisposeAsync
    /// disposes it after the client.
    /// </summary>
    private readonly IDisposable? _ownLog;
    /// <summary>
    /// The longest wait for a pairing code event, also used in the identity reset deadline. It is
    /// the client's request timeout plus 30 seconds, so a 10-second RequestTimeout gives 40
    /// seconds.
    /// </summary>
    private readonly TimeSpan _codeWait;

    /// <summary>
    /// The handlers are attached right after the client is built and before anything can start it,
    /// so no early event, state change or connection is missed.
    /// </summary>
    public BeamService(Daemon.IDaemonHost host, Daemon.DaemonClientOptions? options = null, IBeamLog? log = null, bool ownsLog = false)
    {
        _log = log ?? BeamLog.None;
        // Tests the caller's argument, not _log, so a null log with ownsLog true owns nothing, and
        // BeamLog.None is never disposed.
        _ownLog = ownsLog ? log as IDisposable : null;
        _client = new Daemon.DaemonClient(host, options, _log);
        // When options is null, a default DaemonClientOptions is built only to read its
        // RequestTimeout, matching the defaults the client itself receives.
        _codeWait = (options ?? new Daemon.DaemonClientOptions()).RequestTimeout + TimeSpan.FromSeconds(30);
        // Events go to OnEvent for routing, Connected triggers full hydration, and StateChanged is
        // copied into the base state.
        _client.Event += OnEvent;
        _client.Connected += OnConnectedAsync;
        _client.StateChanged += OnClientState;
    }

    /// <summary>The daemon client.</summary>
    public Daemon.DaemonClient Client => _client;

    /// <summary>True when the last core start created a new identity.</summary>
    public bool IdentityCreated { get; private set; }
    /// <summary>
    /// True because this class implements the create, get, cancel and pair-with-code calls for
    /// pairing codes.
    /// </summary>
    public override bool SupportsPairingCode => true;
    /// <summary>
    /// Concatenating the exception uses its ToString, so the log gets the type, message and stack
    /// trace, not just the message.
    /// </summary>
    protected override void OnHandlerFailed(Exception e) => _log.Write("[app] event handler failed: " + e);

    /// <summary>
    /// Client state and its error are handed to the base unchanged; only OnConnectedAsync moves the
    /// state on to Ready itself.
    /// </summary>
    private void OnClientState(CoreState state, BeamError? error) => SetState(state, error);

    /// <summary>Hydrate every surface once the core has connected.</summary>
    private async Task OnConnectedAsync(JsonElement ready)
    {
        // Each flag is true only when the property is present and is the JSON literal true; an
        // absent, false or string value gives false.
        IdentityCreated = ready.TryGetProperty("identity_created", out var c) && c.ValueKind == JsonValueKind.True;
        IdentityReset = ready.TryGetProperty("identity_reset", out var ir) && ir.ValueKind == JsonValueKind.True;
        // The status block is optional in the ready message; when it is absent, the previous
        // status stays until get_status or a status_changed event.
        if (ready.TryGetProperty("status", out var status)) OnStatus(BeamJson.Read<BeamStatus>(status));

        // A transfer that was still running when the core went away is the
        // restart's doing, not the user's: say so rather than leaving it open.
        foreach (var t in Transfers.Where(t => !t.IsFinal))
            OnTransfer(t with { State = TransferState.Failed, SpeedBps = 0, EtaSecs = null, CurrentPath = null,
                Error = new BeamError("core_crashed", "BrivaTia had to restart while this transfer was running") });

        // These five hydration calls run one after another. An exception from any of them leaves
        // the method before the optional blocks and before SetState(Ready).
        var d = await CallAsync("list_devices");
        OnDevices(BeamJson.Read<TrustedDevice[]>(d.GetProperty("devices")));

        var n = await CallAsync("list_nearby");
        OnNearby(BeamJson.Read<NearbyDevice[]>(n.GetProperty("devices")));

        var listed = await CallAsync("list_transfers");
        var transfers = BeamJson.Read<TransferInfo[]>(listed.GetProperty("transfers"));
        // Keeps local rows the core no longer lists, such as ones just marked failed above. With
        // local rows A and B and core rows B and C, the new list is [A, B, C], with B taken from
        // the core. The spread reads Transfers while the argument is being built, before
        // SetTransfers replaces it.
        var gone = Transfers.Where(t => !transfers.Any(n => n.TransferId == t.TransferId));
        SetTransfers([.. gone, .. transfers]);
        // Each listed transfer then also goes through the normal update path, just as if it had
        // come in as a transfer_updated event.
        foreach (var t in transfers) OnTransfer(t);

        var activity = await CallAsync("get_activity");
        OnActivity(BeamJson.Read<Activity>(activity));

        var settings = await CallAsync("get_settings");
        NoteSettings(BeamJson.Read<BeamSettings>(settings));

        // Hydrate the queue, live connections, the current port mapping,
        // and any open guest sessions: without it none of them
        // appear until the first event arrives.
        try
        {
            // Each optional block treats an invalid_request reply as an unsupported method and
            // skips only that block; any other error still leaves the method.
            var q = await CallAsync("list_queue");
            OnQueue(BeamJson.Read<QueueJob[]>(q.GetProperty("jobs")));
        }
        catch (BeamException e) when (e.Code == "invalid_request") { /* an older core */ }
        try
        {
            var lc = await CallAsync("list_connections");
            SetLiveConnections(BeamJson.Read<DeviceConnection[]>(lc.GetProperty("connections")));
        }
        catch (BeamException e) when (e.Code == "invalid_request") { /* an older core */ }
        try
        {
            var p = await CallAsync("get_port_mapping");
            OnPortMapping(BeamJson.Read<PortMapping>(p));
        }
        catch (BeamException e) when (e.Code == "invalid_request") { /* an older core */ }
        try
        {
            var g = await CallAsync("list_guests");
            SetGuests(BeamJson.Read<GuestSession[]>(g.GetProperty("sessions")));
        }
        catch (BeamException e) when (e.Code == "invalid_request") { /* an older core */ }

        // Ready is set only here, after every hydration step has succeeded, so callers waiting for
        // Ready see filled-in lists.
        SetState(CoreState.Ready, null);
    }

    /// <summary>Server events arrive as (name, data) with data the bare object.</summary>
    private void OnEvent(string name, JsonElement data)
    {
        // A payload that cannot be read is logged and that one event is dropped; exception types
        // outside the filter below are not caught here.
        try
        {
            switch (name)
            {
                // Most cases read the payload as a whole; the list and single-record events unwrap
                // a named property first.
                case "status_changed":
                    OnStatus(BeamJson.Read<BeamStatus>(data));
                    break;
                case "nearby_changed":
                    // The device list sits under devices. A missing property makes GetProperty
                    // throw KeyNotFoundException, which the filter below logs.
                    OnNearby(BeamJson.Read<NearbyDevice[]>(data.GetProperty("devices")));
                    break;
                case "devices_changed":
                    OnDevices(BeamJson.Read<TrustedDevice[]>(data.GetProperty("devices")));
                    break;
                case "pairing_updated":
                    OnPairingUpdated(BeamJson.Read<PairingUpdate>(data));
                    break;
                case "pairing_request":
                    OnPairingRequest(BeamJson.Read<PairingRequest>(data));
                    break;
                case "pairing_verify":
                    OnPairingVerify(BeamJson.Read<PairingVerification>(data));
                    break;
                case "pairing_finished":
                    OnPairingFinished(BeamJson.Read<PairingResult>(data));
                    break;
                case "offer_received":
                    OnOffer(BeamJson.Read<TransferOffer>(data));
                    break;
                case "activity_changed":
                    OnActivity(BeamJson.Read<Activity>(data));
                    break;
                case "transfer_updated":
                    // The transfer record sits under transfer, unlike most other payloads, which
                    // are the bare object.
                    OnTransfer(BeamJson.Read<TransferInfo>(data.GetProperty("transfer")));
                    break;
                case "pairing_code":
                    OnPairingCode(BeamJson.Read<PairingCode>(data));
                    break;
                case "connect_updated":
                    OnConnectUpdate(BeamJson.Read<ConnectUpdate>(data));
                    break;
                case "pairing_peer":
                    OnPairingPeer(BeamJson.Read<PairingPeer>(data));
                    break;
                case "device_checked":
                    OnDeviceChecked(BeamJson.Read<DeviceCheck>(data));
                    break;
                case "diagnostics_updated":
                    OnDiagnostics(BeamJson.Read<Diagnostics>(data));
                    break;
                case "port_mapping_changed":
                    OnPortMapping(BeamJson.Read<PortMapping>(data));
                    break;
                case "text_received":
                    OnTextReceived(BeamJson.Read<TextMessage>(data));
                    break;
                case "history_changed":
                    // Checking for an object first keeps TryGetProperty from throwing on a
                    // non-object payload. {"total": 12} gives 12, while {} or a non-integer total
                    // gives null.
                    int? total = data.ValueKind == JsonValueKind.Object
                        && data.TryGetProperty("total", out var tv) && tv.TryGetInt32(out var tn) ? tn : null;
                    OnHistoryChanged(total);
                    break;
                case "guest_updated":
                    // The session record sits under session; guest_ended, by contrast, is read
                    // from the bare payload.
                    OnGuestUpdated(BeamJson.Read<GuestSession>(data.GetProperty("session")));
                    break;
                case "guest_ended":
                    OnGuestEnded(BeamJson.Read<GuestEnd>(data));
                    break;
                case "queue_changed":
                    OnQueue(BeamJson.Read<QueueJob[]>(data.GetProperty("jobs")));
                    break;
                case "key_store_waiting":
                    // The key store name is empty when the payload is not an object, has no
                    // key_store, or holds JSON null. A non-string value makes GetString throw
                    // InvalidOperationException, which is logged.
                    OnKeyStoreWaiting(data.ValueKind == JsonValueKind.Object && data.TryGetProperty("key_store", out var ks)
                        ? ks.GetString() ?? "" : "");
                    break;
                default:
                    // Event names not in this switch are logged and ignored, so new core events do
                    // not break the stream.
                    _log.Write("[app] unknown event " + name);
                    break;
            }
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or BeamException)
        {
            _log.Write("[app] event " + name + " not readable: " + e.Message);
        }
    }

    /// <summary>A call to the core through the daemon client.</summary>
    private Task<JsonElement> CallAsync(string method, object? parameters = null, CancellationToken ct = default)
        => _client.CallAsync(method, parameters, ct);

    /// <summary>
    /// CaptureContext runs before the client is started, so it comes before any callback from the
    /// new core process.
    /// </summary>
    public override async Task StartAsync(CancellationToken ct = default)
    {
        CaptureContext();
        await _client.StartAsync(ct);
    }

    /// <summary>
    /// prepare_quit is attempted only while the client is Ready and is given 5 seconds. A
    /// BeamException or a timeout is logged and the client is stopped anyway.
    /// </summary>
    public override async Task StopAsync()
    {
        if (_client.State == CoreState.Ready)
        {
            // WaitAsync stops waiting after 5 seconds but does not cancel the underlying call.
            try { await PrepareQuitAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (Exception e) when (e is BeamException or TimeoutException)
            {
                _log.Write("[app] prepare_quit: " + e.Message);
            }
        }
        await _client.StopAsync();
    }

    /// <summary>
    /// Stops the client directly, without prepare_quit, then goes through StartAsync so the context
    /// is captured again before the new start.
    /// </summary>
    public override async Task RestartAsync(CancellationToken ct = default)
    {
        await _client.StopAsync();
        await StartAsync(ct);
    }
    /// <summary>
    /// The client is disposed before the owned log, so the log is still open while the client shuts
    /// down.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await _client.DisposeAsync();
        _ownLog?.Dispose();
    }

    /// <summary>
    /// Returns the base Status after OnStatus has applied the reply, not the freshly parsed object.
    /// </summary>
    public override async Task<BeamStatus> GetStatusAsync(CancellationToken ct = default)
    {
        OnStatus(BeamJson.Read<BeamStatus>(await CallAsync("get_status", ct: ct)));
        return Status;
    }

    /// <summary>
    /// The parsed activity is both pushed into shared state and returned.
    /// </summary>
    public override async Task<Activity> GetActivityAsync(CancellationToken ct = default)
    {
        var r = BeamJson.Read<Activity>(await CallAsync("get_activity", ct: ct));
        OnActivity(r);
        return r;
    }

    /// <summary>
    /// Crypto details are returned only; no shared state is updated.
    /// </summary>
    public override async Task<CryptoInfo> GetCryptoInfoAsync(CancellationToken ct = default)
        => BeamJson.Read<CryptoInfo>(await CallAsync("get_crypto_info", ct: ct));

    /// <summary>
    /// Like the settings read during hydration, the result is also recorded through NoteSettings.
    /// </summary>
    public override async Task<BeamSettings> GetSettingsAsync(CancellationToken ct = default)
    {
        var r = BeamJson.Read<BeamSettings>(await CallAsync("get_settings", ct: ct));
        NoteSettings(r);
        return r;
    }

    /// <summary>
    /// Builds a partial update that includes only the fields the change sets. Where a field can
    /// also be cleared, a Clear flag sends explicit JSON null and wins over a value. With
    /// ClearDownloadDir true and DownloadDir set, download_dir is sent as null.
    /// </summary>
    public override async Task<BeamSettings> UpdateSettingsAsync(SettingsChange change, CancellationToken ct = default)
    {
        // A JsonObject is used rather than an anonymous object because leaving a key out and
        // sending null mean different things here.
        var body = new System.Text.Json.Nodes.JsonObject();
        if (change.DeviceName != null) body["device_name"] = change.DeviceName;
        if (change.LanVisible.HasValue) body["lan_visible"] = change.LanVisible.Value;
        if (change.ListenPort.HasValue) body["listen_port"] = change.ListenPort.Value;
        if (change.ApprovalWindowSecs.HasValue)
            body["approval_window_secs"] = change.ApprovalWindowSecs.Value;
        // The two ways to change the folder are two contracts: a path to
        // adopt and a null to fall back to the default.
        if (change.ClearDownloadDir) body["download_dir"] = null;
        else if (change.DownloadDir != null) body["download_dir"] = change.DownloadDir;
        if (change.CheckInterval != null) body["check_interval"] = change.CheckInterval;
        if (change.QueueRetention != null) body["queue_retention"] = change.QueueRetention;
        if (change.PairingServiceEnabled.HasValue)
            body["pairing_service_enabled"] = change.PairingServiceEnabled.Value;
        if (change.ClearPairingServiceUrl) body["pairing_service_url"] = null;
        else if (change.PairingServiceUrl != null) body["pairing_service_url"] = change.PairingServiceUrl;
        if (change.ClearReflectorAddress) body["reflector_address"] = null;
        else if (change.ReflectorAddress != null) body["reflector_address"] = change.ReflectorAddress;
        if (change.InternetReachable.HasValue) body["internet_reachable"] = change.InternetReachable.Value;
        // When browsing follows visibility, lan_browse is sent as null, and any LanBrowse value is
        // ignored.
        if (change.LanBrowseFollowsVisible) body["lan_browse"] = null;
        else if (change.LanBrowse.HasValue) body["lan_browse"] = change.LanBrowse.Value;
        if (change.CollisionRule.HasValue)
            body["collision_rule"] = BeamJson.EnumText(change.CollisionRule.Value);
        if (change.PreserveMtime.HasValue)
            body["preserve_mtime"] = change.PreserveMtime.Value;
        // Both limits share the clear-or-set shape: null means unlimited.
        if (change.ClearSendLimit) body["send_limit_bps"] = null;
        else if (change.SendLimitBps.HasValue) body["send_limit_bps"] = change.SendLimitBps.Value;
        if (change.ClearReceiveLimit) body["receive_limit_bps"] = null;
        else if (change.ReceiveLimitBps.HasValue) body["receive_limit_bps"] = change.ReceiveLimitBps.Value;
        if (change.MaxParallelTransfers.HasValue)
            body["max_parallel_transfers"] = change.MaxParallelTransfers.Value;
        if (change.KeepPartialOnCancel.HasValue)
            body["keep_partial_on_cancel"] = change.KeepPartialOnCancel.Value;
        if (change.PortMappingEnabled.HasValue)
            body["port_mapping_enabled"] = change.PortMappingEnabled.Value;
        if (change.HistoryRetention != null) body["history_retention"] = change.HistoryRetention;
        // This flag is only ever sent as true; a false value is left out of the request entirely.
        if (change.HistoryClearConfirmed) body["history_clear_confirmed"] = true;
        if (change.HistoryTextExcerpt.HasValue)
            body["history_text_excerpt"] = change.HistoryTextExcerpt.Value;
        if (change.GuestResumeWindowSecs.HasValue)
            body["guest_resume_window_secs"] = change.GuestResumeWindowSecs.Value;
        if (change.AskBeforeReceiving.HasValue)
            body["ask_before_receiving"] = change.AskBeforeReceiving.Value;
        if (change.AutoAcceptTrusted.HasValue)
            body["auto_accept_trusted"] = change.AutoAcceptTrusted.Value;
        if (change.AutoAcceptText.HasValue)
            body["auto_accept_text"] = change.AutoAcceptText.Value;
        if (change.OpenFolderAfterReceive.HasValue)
            body["open_folder_after_receive"] = change.OpenFolderAfterReceive.Value;
        // The No* flags send null for no limit and win over any byte value set at the same time.
        if (change.NoAutoAcceptMaxBytes) body["auto_accept_max_bytes"] = null;
        else if (change.AutoAcceptMaxBytes.HasValue)
            body["auto_accept_max_bytes"] = change.AutoAcceptMaxBytes.Value;
        if (change.NoAutoAcceptBudgetBytes) body["auto_accept_budget_bytes"] = null;
        else if (change.AutoAcceptBudgetBytes.HasValue)
            body["auto_accept_budget_bytes"] = change.AutoAcceptBudgetBytes.Value;
        // The reply is read as the full settings object and recorded, so local settings reflect
        // what the core reports after the change.
        var r = BeamJson.Read<BeamSettings>(await CallAsync("update_settings", body, ct));
        NoteSettings(r);
        return r;
    }

    // ----- Devices ------------------------------------------------------

    public override async Task<IReadOnlyList<TrustedDevice>> ListDevicesAsync(CancellationToken ct = default)
    {
        // The list is read from the devices property, pushed into shared state, and returned.
        var r = await CallAsync("list_devices", ct: ct);
        var devices = BeamJson.Read<TrustedDevice[]>(r.GetProperty("devices"));
        OnDevices(devices);
        return devices;
    }

    /// <summary>
    /// Names the request keys literally through a JsonObject; the other device calls use anonymous
    /// objects.
    /// </summary>
    public override Task RenameDeviceAsync(string deviceId, string name, CancellationToken ct = default)
        => CallAsync("rename_device", new JsonObject { ["device_id"] = deviceId, ["name"] = name }, ct);

    public override Task RevokeDeviceAsync(string deviceId, CancellationToken ct = default)
        => CallAsync("revoke_device", new { device_id = deviceId }, ct);

    public override Task SetDeviceRequireApprovalAsync(string deviceId, bool requireApproval,
        CancellationToken ct = default)
        => CallAsync("set_device_require_approval", new { device_id = deviceId, require_approval = requireApproval }, ct);

    /// <summary>
    /// Passes the whole list as addresses. AddDeviceAddressesAsync and RemoveDeviceAddressAsync
    /// below send other methods.
    /// </summary>
    public override Task SetDeviceAddressesAsync(string deviceId, IReadOnlyList<string> addresses,
        CancellationToken ct = default)
        => CallAsync("set_device_addresses", new { device_id = deviceId, addresses }, ct);

    // ----- Discovery ----------------------------------------------------

    public override async Task<IReadOnlyList<NearbyDevice>> ListNearbyAsync(CancellationToken ct = default)
    {
        // Same pattern as ListDevicesAsync: read from devices, stored through OnNearby, returned.
        var r = await CallAsync("list_nearby", ct: ct);
        var devices = BeamJson.Read<NearbyDevice[]>(r.GetProperty("devices"));
        OnNearby(devices);
        return devices;
    }

    // ----- Pairing ------------------------------------------------------

    public override async Task<int> OpenPairingAsync(int? seconds = null, CancellationToken ct = default)
    {
        // Returns the seconds value from the reply, so the caller gets the window the core
        // reports, whatever was requested. A missing property throws KeyNotFoundException.
        var r = await CallAsync("open_pairing", new { seconds }, ct);
        return r.GetProperty("seconds").GetInt32();
    }

    public override Task ClosePairingAsync(CancellationToken ct = default) => CallAsync("close_pairing", ct: ct);

    public override async Task<Invitation> CreateInvitationAsync(int? seconds = null,
        IReadOnlyList<string>? addresses = null, CancellationToken ct = default)
        => BeamJson.Read<Invitation>(await CallAsync("create_invitation", new { seconds, addresses }, ct));

    public override async Task<string> PairWithInvitationAsync(string invitation, CancellationToken ct = default)
        => PairingId(await CallAsync("pair_with_invitation", new { invitation }, ct));

    public override async Task<string> PairWithNearbyAsync(string shortId, CancellationToken ct = default)
        => PairingId(await CallAsync("pair_with_nearby", new { short_id = shortId }, ct));

    public override async Task<string> PairWithAddressAsync(IReadOnlyList<string> addresses, CancellationToken ct = default)
        => PairingId(await CallAsync("pair_with_address", new { addresses }, ct));

    /// <summary>
    /// Shared by every call that answers with a pairing id. A missing property throws
    /// KeyNotFoundException, and JSON null gives an empty string.
    /// </summary>
    private static string PairingId(JsonElement r) => r.GetProperty("pairing_id").GetString() ?? "";

    public override async Task<PairingCode> CreatePairingCodeAsync(CancellationToken ct = default)
    {
        // `create_pairing_code` answers with the pairing id; the code and its
        // link arrive in `pairing_code`, on the event stream, filtered by that id.
        var id = PairingId(await CallAsync("create_pairing_code", ct: ct));
        // The wait is bounded by _codeWait, for example 40 seconds with a 10-second request
        // timeout.
        return await WaitForCodeAsync(id, _codeWait, ct);
    }

    public override Task CancelPairingCodeAsync(CancellationToken ct = default) => CallAsync("cancel_pairing_code", ct: ct);
    /// <summary>
    /// Returns null unless active is the JSON literal true. Otherwise it builds the code from the
    /// reply fields directly, since no pairing_code event is involved here.
    /// </summary>
    public override async Task<PairingCode?> GetPairingCodeAsync(CancellationToken ct = default)
    {
        var r = await CallAsync("get_pairing_code", ct: ct);
        if (!r.TryGetProperty("active", out var active) || active.ValueKind != JsonValueKind.True) return null;
        // Code and CodeDisplay both receive the raw code string; no display formatting is applied
        // here.
        var code = r.GetProperty("code").GetString() ?? "";
        return new PairingCode
        {
            PairingId = r.GetProperty("pairing_id").GetString() ?? "",
            Code = code,
            CodeDisplay = code,
            Link = r.TryGetProperty("link", out var l) ? l.GetString() ?? "" : "",
            Seconds = r.TryGetProperty("seconds_left", out var s) && s.TryGetInt32(out var sec) ? sec : 0,
            EndsAt = DateTimeOffset.UtcNow.AddSeconds(r.TryGetProperty("seconds_left", out var s2) && s2.TryGetInt32(out var sec2) ? sec2 : 0),
        };
    }
    /// <summary>
    /// Like the other pair-with calls, only the pairing id is returned; progress is reported
    /// through pairing events.
    /// </summary>
    public override async Task<string> PairWithCodeAsync(string code, CancellationToken ct = default)
        => PairingId(await CallAsync("pair_with_code", new { code }, ct));

    /// <summary>
    /// Connect to a paired device now.
    /// </summary>
    public override async Task ConnectNowAsync(string deviceId, CancellationToken ct = default)
    {
        // invalid_request is treated as a missing pair secret only for a device found in the local
        // Devices list; for any other device, it is rethrown unchanged.
        try
        {
            await CallAsync("connect_now", new { device_id = deviceId }, ct);
        }
        catch (BeamException e) when (e.Code == "no_pair_secret" ||
            (e.Code == "invalid_request" && Devices.Any(d => d.DeviceId == deviceId)))
        {
            // Say what to do, not the raw code.
            MarkPairAgainToConnect(deviceId);
            // The device is marked first, then a new exception with code no_pair_secret and the
            // core's message is thrown. The original exception is not attached as its inner
            // exception.
            throw new BeamException("no_pair_secret", e.Error.Message);
        }
    }

    public override Task CancelConnectAsync(string deviceId, CancellationToken ct = default)
        => CallAsync("cancel_connect", new { device_id = deviceId }, ct);

    /// <summary>
    /// Replaces the live connections in shared state with the listed ones before returning them.
    /// </summary>
    public override async Task<IReadOnlyList<DeviceConnection>> ListConnectionsAsync(CancellationToken ct = default)
    {
        var r = await CallAsync("list_connections", ct: ct);
        var connections = BeamJson.Read<DeviceConnection[]>(r.GetProperty("connections"));
        SetLiveConnections(connections);
        return connections;
    }

    public override Task ApprovePairingAsync(string pairingId, bool approve, CancellationToken ct = default)
        => CallAsync("approve_pairing", new { pairing_id = pairingId, approve }, ct);

    public override Task ConfirmPairingAsync(string pairingId, bool matches, CancellationToken ct = default)
        => CallAsync("confirm_pairing", new { pairing_id = pairingId, matches }, ct);

    // ----- Transfers ----------------------------------------------------

    public override async Task<string> SendAsync(string deviceId, IReadOnlyList<string> paths,
        string? address = null, CancellationToken ct = default)
    {
        // Uses the single-recipient form with an optional address and returns only the first
        // transfer id from the normalised result.
        var r = await CallAsync("send", new { device_id = deviceId, paths, address }, ct);
        return Remember(r, paths).TransferId;
    }

    /// <summary>One source for every send surface: several recipients and a queue are core behaviour, not per-platform.</summary>
    public override async Task<SendResult> SendToAsync(IReadOnlyList<string> deviceIds, IReadOnlyList<string> paths,
        bool queue = true, CancellationToken ct = default)
    {
        // The multi-recipient form sends device_ids and the queue flag in place of device_id and
        // address.
        var r = await CallAsync("send", new { device_ids = deviceIds, paths, queue }, ct);
        return Remember(r, paths);
    }

    /// <summary>Name what was sent before the first updates arrive, so a transfer is never shown as "item".</summary>
    private SendResult Remember(JsonElement r, IReadOnlyList<string> paths)
    {
        // If the reply has no TransferIds but a non-empty TransferId, that id becomes the one-item
        // list. When both are empty, the list stays empty and no names are stored.
        var result = BeamJson.Read<SendResult>(r);
        // A core that sends one id and knows nothing of a queue gives the same
        // shape to a caller that only collects what came back.
        if (result.TransferIds.Count == 0 && result.TransferId.Length > 0)
            result = result with { TransferIds = [result.TransferId] };
        // Empty last parts are dropped, and the same name array is stored under every transfer id
        // of the send.
        var names = paths.Select(TransferNames.LastPart).Where(n => n.Length > 0).ToArray();
        foreach (var id in result.TransferIds) RememberNames(id, names);
        return result;
    }

    public override async Task RemoveTransferAsync(string transferId, CancellationToken ct = default)
    {
        // The local row is removed only after the core call succeeds; if the call throws, the row
        // stays.
        await CallAsync("remove_transfer", new { transfer_id = transferId }, ct);
        RemoveTransferRow(transferId);
    }

    public override async Task<IReadOnlyList<QueueJob>> ListQueueAsync(CancellationToken ct = default)
    {
        // Reads jobs, stores them through OnQueue, and returns them, the same shape as the
        // hydration step.
        var r = await CallAsync("list_queue", ct: ct);
        var jobs = BeamJson.Read<QueueJob[]>(r.GetProperty("jobs"));
        OnQueue(jobs);
        return jobs;
    }

    /// <summary>
    /// Tells the core about a network change, with an optional reason; nothing is returned.
    /// </summary>
    public override Task NetworkChangedAsync(string? reason = null, CancellationToken ct = default)
        => CallAsync("network_changed", new { reason }, ct);

    /// <summary>
    /// collision_rule is sent as enum text when given and null otherwise, along with the optional
    /// destination.
    /// </summary>
    public override Task RespondOfferAsync(string transferId, bool accept,
        string? destination = null, CollisionRule? collisionRule = null, CancellationToken ct = default)
        => CallAsync("respond_offer", new
        {
            transfer_id = transferId,
            accept,
            destination,
            collision_rule = collisionRule is { } rule ? BeamJson.EnumText(rule) : null,
        }, ct);

    public override Task CancelTransferAsync(string transferId, CancellationToken ct = default)
        => CallAsync("cancel_transfer", new { transfer_id = transferId }, ct);

    public override Task PauseTransferAsync(string transferId, CancellationToken ct = default)
        => CallAsync("pause_transfer", new { transfer_id = transferId }, ct);

    public override Task ResumeTransferAsync(string transferId, CancellationToken ct = default)
        => CallAsync("resume_transfer", new { transfer_id = transferId }, ct);

    public override Task RetryTransferAsync(string transferId, CancellationToken ct = default)
        => CallAsync("retry_transfer", new { transfer_id = transferId }, ct);

    /// <summary>
    /// Unlike the other list calls, this returns the parsed transfers without updating shared
    /// state.
    /// </summary>
    public override async Task<IReadOnlyList<TransferInfo>> ListTransfersAsync(CancellationToken ct = default)
    {
        var r = await CallAsync("list_transfers", ct: ct);
        return BeamJson.Read<TransferInfo[]>(r.GetProperty("transfers"));
    }

    public override async Task<int> ClearFinishedTransfersAsync(CancellationToken ct = default)
    {
        // The returned count comes from the core, and the local finished rows are removed whatever
        // that count is.
        var r = await CallAsync("clear_finished_transfers", ct: ct);
        var removed = r.GetProperty("removed").GetInt32();
        RemoveFinishedTransfers();
        return removed;
    }

    // ----- Recovery -----------------------------------------------------

    /// <summary>
    /// Restart the core with --reset-identity, only after key_missing.
    /// `keepDevices` maps to --reset-keep-devices.
    /// </summary>
    public override async Task StartWithNewIdentityAsync(bool keepDevices, CancellationToken ct = default)
    {
        // Refuses unless the core has failed with key_missing, so a new identity cannot be forced
        // on a working core.
        if (State != CoreState.Failed || CoreError?.Code != "key_missing")
            throw new BeamException("invalid_request", "a new identity is made only after key_missing");
        CaptureContext();
        // keepDevices adds the second flag; without it, only --reset-identity is passed.
        var arguments = keepDevices
            ? new[] { "--reset-identity", "--reset-keep-devices" }
            : new[] { "--reset-identity" };
        // Unlike StartAsync, the arguments are handed to this one start of the client.
        await _client.StartAsync(ct, arguments);
    }

    /// <summary>
    /// Reset the identity: the core really restarts, so success is observed,
    /// not taken from the response.
    /// </summary>
    public override async Task<IdentityResetResult> ResetIdentityAsync(bool keepDevices, CancellationToken ct = default)
    {
        // Records the start count before the request, so a later start can be told apart from the
        // one already running.
        var startsBefore = _client.Starts;
        // The expectation is set before the request and undone if the request fails, so it stands
        // only once the core has accepted the reset.
        _client.ExpectExitAndRestart();
        IdentityResetResult result;
        try
        {
            var r = await CallAsync("reset_identity", new { confirm = "reset_identity", keep_devices = keepDevices }, ct);
            result = BeamJson.Read<IdentityResetResult>(r);
        }
        catch
        {
            _client.CancelExpectedExit();
            throw;
        }
        // The deadline is _codeWait plus another 30 seconds, so a 40-second _codeWait gives 70
        // seconds.
        var deadline = DateTime.UtcNow + _codeWait + TimeSpan.FromSeconds(30);
        // Both conditions are needed: State can still read Ready from before the exit, so the loop
        // also waits for the start count to rise.
        while (State != CoreState.Ready || _client.Starts <= startsBefore)
        {
            // A failed state ends the wait at once with the core's error, or with core_crashed
            // when none is set.
            if (State == CoreState.Failed)
                throw new BeamException(CoreError ?? new BeamError("core_crashed", "the core did not start again"));
            if (DateTime.UtcNow > deadline)
                throw new BeamException("core_timeout", "the core did not start again after the reset");
            // Polls every 50 milliseconds. Cancelling ct ends the wait through Task.Delay.
            await Task.Delay(50, ct);
        }
        return result;
    }

    // ----- Diagnostics --------------------------------------------------

    public override async Task<Diagnostics> GetDiagnosticsAsync(CancellationToken ct = default)
        => BeamJson.Read<Diagnostics>(await CallAsync("get_diagnostics", new { ask_reflector = false }, ct));

    /// <summary>
    /// Sends ask_reflector true; the parsed diagnostics are returned without being stored.
    /// </summary>
    public override async Task<Diagnostics> AskReflectorAsync(CancellationToken ct = default)
        => BeamJson.Read<Diagnostics>(await CallAsync("get_diagnostics", new { ask_reflector = true }, ct));

    // ----- Device addresses, repair, policy -----------------------------

    public override Task AddDeviceAddressesAsync(string deviceId, IReadOnlyList<string> addresses,
        CancellationToken ct = default)
        => CallAsync("add_device_addresses", new { device_id = deviceId, addresses }, ct);

    /// <summary>
    /// Removes a single address, unlike SetDeviceAddressesAsync, which sends the whole list.
    /// </summary>
    public override Task RemoveDeviceAddressAsync(string deviceId, string address, CancellationToken ct = default)
        => CallAsync("remove_device_address", new { device_id = deviceId, address }, ct);

    /// <summary>
    /// Returns the details string from the reply, or an empty string when it is JSON null.
    /// </summary>
    public override async Task<string> CreateConnectionDetailsAsync(
        IReadOnlyList<string>? addresses = null, CancellationToken ct = default)
    {
        var r = await CallAsync("create_connection_details", new { addresses }, ct);
        return r.GetProperty("details").GetString() ?? "";
    }

    /// <summary>
    /// Returns the device id the core reports for the applied details, or an empty string when it
    /// is null.
    /// </summary>
    public override async Task<string> ApplyConnectionDetailsAsync(string details, CancellationToken ct = default)
    {
        var r = await CallAsync("apply_connection_details", new { details }, ct);
        return r.GetProperty("device_id").GetString() ?? "";
    }

    /// <summary>
    /// Only starts the check; results come in as device_checked events.
    /// </summary>
    public override Task CheckDeviceAsync(string deviceId, CancellationToken ct = default)
        => CallAsync("check_device", new { device_id = deviceId }, ct);

    /// <summary>
    /// Sends every field of the repair way, including unset ones, so the core decides which way
    /// applies.
    /// </summary>
    public override async Task<RepairResult> RepairDeviceAsync(string deviceId, RepairWay way,
        CancellationToken ct = default)
        => BeamJson.Read<RepairResult>(await CallAsync("repair_device", new
        {
            device_id = deviceId,
            invitation = way.Invitation,
            addresses = way.Addresses,
            short_id = way.ShortId,
            code = way.Code,
            mode = way.Mode,
            seconds = way.Seconds,
            invitation_addresses = way.InvitationAddresses,
        }, ct));

    /// <summary>
    /// The fetched mapping is stored through OnPortMapping and also returned.
    /// </summary>
    public override async Task<PortMapping> GetPortMappingAsync(CancellationToken ct = default)
    {
        var pm = BeamJson.Read<PortMapping>(await CallAsync("get_port_mapping", ct: ct));
        OnPortMapping(pm);
        return pm;
    }

    /// <summary>
    /// The policy is sent as enum text through BeamJson.EnumText.
    /// </summary>
    public override Task SetDeviceReceivePolicyAsync(string deviceId, ReceivePolicy policy,
        CancellationToken ct = default)
        => CallAsync("set_device_receive_policy",
            new { device_id = deviceId, receive_policy = BeamJson.EnumText(policy) }, ct);

    /// <summary>
    /// Built as a JsonObject with literal keys, the same as RenameDeviceAsync.
    /// </summary>
    public override Task SetDeviceReceiveDirAsync(string deviceId, string directory, CancellationToken ct = default)
        => CallAsync("set_device_receive_dir", new JsonObject
        {
            ["device_id"] = deviceId,
            ["directory"] = directory,
        }, ct);

    // ----- Text ---------------------------------------------------------

    public override Task CancelPairingAsync(string pairingId, CancellationToken ct = default)
        => CallAsync("cancel_pairing", new { pairing_id = pairingId }, ct);

    /// <summary>
    /// Send a text to one or more devices, one transfer per device.
    /// </summary>
    public override async Task<SendResult> SendTextAsync(IReadOnlyList<string> deviceIds, string text,
        TextKind? hint = null, bool fromClipboard = false, CancellationToken ct = default)
    {
        // An Unknown hint is sent as no hint. source is clipboard only when fromClipboard is set,
        // and null otherwise.
        var r = await CallAsync("send_text", new
        {
            device_ids = deviceIds,
            text,
            hint = hint is { } h && h != TextKind.Unknown ? BeamJson.EnumText(h) : null,
            source = fromClipboard ? "clipboard" : null,
        }, ct);
        var result = BeamJson.Read<SendResult>(r);
        // Applies the same single-id normalisation as Remember, but stores no names, since no
        // paths are involved.
        return result.TransferIds.Count != 0 || result.TransferId.Length == 0
            ? result : result with { TransferIds = [result.TransferId] };
    }

    public override async Task<TextPreview> PreviewTextAsync(string text, CancellationToken ct = default)
        => BeamJson.Read<TextPreview>(await CallAsync("preview_text", new { text }, ct));

    public override async Task<TextMessage> GetTextAsync(string transferId, CancellationToken ct = default)
        => BeamJson.Read<TextMessage>(await CallAsync("get_text", new { transfer_id = transferId }, ct));

    public override async Task<SavedText> SaveTextAsync(string transferId, string? destination = null,
        string? name = null, CancellationToken ct = default)
        => BeamJson.Read<SavedText>(
            await CallAsync("save_text", new { transfer_id = transferId, destination, name }, ct));

    public override async Task<SendResult> SendClipboardFilesAsync(IReadOnlyList<string> deviceIds,
        IReadOnlyList<string> paths, CancellationToken ct = default)
    {
        // Same send method and name handling as Remember, with source marked clipboard and no
        // queue flag.
        var r = await CallAsync("send",
            new { device_ids = deviceIds, paths, source = "clipboard" }, ct);
        var s = BeamJson.Read<SendResult>(r);
        if (s.TransferIds.Count == 0 && s.TransferId.Length > 0) s = s with { TransferIds = [s.TransferId] };
        var names = paths.Select(TransferNames.LastPart).Where(n => n.Length > 0).ToArray();
        foreach (var id in s.TransferIds) RememberNames(id, names);
        return s;
    }

    public override async Task<HistoryPage> ListHistoryAsync(HistoryQuery query, CancellationToken ct = default)
    {
        // A blank search text is sent as no search at all.
        var p = await CallAsync("list_history", new
        {
            query = string.IsNullOrWhiteSpace(query.Query) ? null : query.Query,
            direction = query.Direction is { } dir ? BeamJson.EnumText(dir) : null,
            device_id = query.DeviceId,
            status = query.Status is { } st ? BeamJson.EnumText(st) : null,
            category = query.Category is { } cat ? BeamJson.EnumText(cat) : null,
            guest = query.Guest,
            since = query.Since,
            until = query.Until,
            limit = query.Limit,
            offset = query.Offset,
        }, ct);
        // The page total is noted in shared state as well as returned with the page.
        var page = BeamJson.Read<HistoryPage>(p);
        NoteHistoryTotal(page.Total);
        return page;
    }

    public override Task RemoveHistoryEntryAsync(string entryId, CancellationToken ct = default)
        => CallAsync("remove_history_entry", new { entry_id = entryId }, ct);

    public override async Task<int> ClearHistoryAsync(CancellationToken ct = default)
    {
        // Returns the removed count from the core; local state is not changed in this method.
        var r = await CallAsync("clear_history", ct: ct);
        return r.GetProperty("removed").GetInt32();
    }

    public override async Task<SendResult> RetryHistoryEntryAsync(string entryId, CancellationToken ct = default)
    {
        // The core builds the retry from the recorded entry; the client never
        // assembles a retry itself.
        var r = await CallAsync("retry_history_entry", new { entry_id = entryId }, ct);
        // A reply carrying only a single TransferId is widened to a one-item TransferIds list.
        var s = BeamJson.Read<SendResult>(r);
        return s.TransferIds.Count != 0 || s.TransferId.Length == 0
            ? s : s with { TransferIds = [s.TransferId] };
    }

    // ----- Prepare to quit ----------------------------------------------

    public override async Task<QuitCheck> PrepareQuitAsync(CancellationToken ct = default)
        => BeamJson.Read<QuitCheck>(await CallAsync("prepare_quit", ct: ct));

    // ====================================================================
    // Guest sessions
    // ====================================================================

    public override async Task<GuestInvitation> CreateGuestInvitationAsync(GuestVia via, int? seconds = null,
        IReadOnlyList<string>? addresses = null, CancellationToken ct = default)
        => BeamJson.Read<GuestInvitation>(await CallAsync("create_guest_invitation",
            new { via = BeamJson.EnumText(via), seconds, addresses }, ct));

    /// <summary>
    /// The reply's pairing id is returned, as with the pair-with calls; each join field that is not
    /// set is still sent.
    /// </summary>
    public override async Task<string> JoinGuestAsync(GuestJoin way, CancellationToken ct = default)
        => PairingId(await CallAsync("join_guest", new
        {
            code = way.Code,
            invitation = way.Invitation,
            short_id = way.ShortId,
            addresses = way.Addresses,
        }, ct));

    /// <summary>
    /// Uses guest_send with paths, and endWhenDone defaults to true. The single transfer id from
    /// the reply gets the file names right away.
    /// </summary>
    public override async Task<string> GuestSendFilesAsync(string sessionId, IReadOnlyList<string> paths,
        bool endWhenDone = true, CancellationToken ct = default)
    {
        var r = await CallAsync("guest_send", new
        {
            session_id = sessionId,
            paths,
            end_when_done = endWhenDone,
        }, ct);
        // An empty string is used when the reply's transfer_id is JSON null.
        var id = r.GetProperty("transfer_id").GetString() ?? "";
        RememberNames(id, paths.Select(TransferNames.LastPart).Where(n => n.Length > 0).ToArray());
        return id;
    }

    /// <summary>
    /// Uses the same guest_send method as file sends, with text in place of paths, and the same
    /// hint and source rules as SendTextAsync.
    /// </summary>
    public override async Task<string> GuestSendTextAsync(string sessionId, string text,
        TextKind? hint = null, bool fromClipboard = false, bool endWhenDone = true, CancellationToken ct = default)
    {
        var r = await CallAsync("guest_send", new
        {
            session_id = sessionId,
            text,
            hint = hint is { } h && h != TextKind.Unknown ? BeamJson.EnumText(h) : null,
            source = fromClipboard ? "clipboard" : null,
            end_when_done = endWhenDone,
        }, ct);
        return r.GetProperty("transfer_id").GetString() ?? "";
    }

    /// <summary>
    /// Replaces the guest sessions in shared state with the listed ones before returning them.
    /// </summary>
    public override async Task<IReadOnlyList<GuestSession>> ListGuestsAsync(CancellationToken ct = default)
    {
        var r = await CallAsync("list_guests", ct: ct);
        var sessions = BeamJson.Read<GuestSession[]>(r.GetProperty("sessions"));
        SetGuests(sessions);
        return sessions;
    }

    /// <summary>
    /// Ending is requested by session id; changes to the session come in as guest_ended or
    /// guest_updated events.
    /// </summary>
    public override Task EndGuestSessionAsync(string sessionId, CancellationToken ct = default)
        => CallAsync("end_guest_session", new { session_id = sessionId }, ct);

    /// <summary>
    /// Resuming is requested by session id; nothing is returned, so the outcome arrives through
    /// guest events.
    /// </summary>
    public override Task ResumeGuestSessionAsync(string sessionId, CancellationToken ct = default)
        => CallAsync("resume_guest_session", new { session_id = sessionId }, ct);
}
