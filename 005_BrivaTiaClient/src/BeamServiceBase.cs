using System.Collections.Concurrent;
using System.Text.Json;

namespace BrivaTia.Client;

/// <summary>
/// The Avalonia side of the client: the same event surface as web's `beam.ts`, raised on
/// the UI thread. The concrete service talks to the core over the NUL-framed pipe and
/// translates every callback into these events, so the view models never see a frame.
/// <para>
/// Events are raised through <see cref="SynchronizationContext"/> so a core callback arriving
/// on the reader thread never touches the UI directly, and the latest value of each stream is
/// kept here so a view that subscribes late renders immediately.
/// </para>
/// </summary>
public abstract class BeamServiceBase : IBeamService, IAsyncDisposable
{
    protected readonly object Gate = new();
    private SynchronizationContext? _context;

    private CoreState _state;
    private BeamError? _coreError;
    private BeamStatus? _status;
    private int _historyTotal;
    private bool _settingsKnown;
    private bool _internetReachable;
    private Activity _activity = new();
    private IReadOnlyList<TrustedDevice> _devices = [];
    private IReadOnlyList<NearbyDevice> _nearby = [];
    private readonly List<TransferInfo> _transfers = [];
    private PortMapping _portMapping = new();
    private readonly List<GuestSession> _guests = [];
    private IReadOnlyList<QueueJob> _jobs = [];
    private readonly Dictionary<string, IReadOnlyList<string>> _names = new();
    private readonly Dictionary<string, PairingSession> _sessions = new();
    private readonly Dictionary<string, List<TaskCompletionSource<PairingCode>>> _codeWaiters = new();
    private readonly Dictionary<string, ConnectUpdate> _connects = new();
    // Devices whose last pairing attempt ended without restoring a connected secret.
    private readonly HashSet<string> _noPairSecret = new();
    private PairingCode? _activeCode;

    private readonly Dictionary<string, PathKind> _live = new();
    private IReadOnlyDictionary<string, DeviceReachability> _reach =
        new Dictionary<string, DeviceReachability>();

    // ---- latest values --------------------------------------------------

    public CoreState State { get { lock (Gate) return _state; } }
    public BeamError? CoreError { get { lock (Gate) return _coreError; } }
    public BeamStatus? Status { get { lock (Gate) return _status; } }
    public Activity Activity { get { lock (Gate) return _activity; } }
    public IReadOnlyList<TrustedDevice> Devices { get { lock (Gate) return _devices; } }
    public IReadOnlyList<NearbyDevice> Nearby { get { lock (Gate) return _nearby; } }
    public IReadOnlyList<TransferInfo> Transfers { get { lock (Gate) return _transfers.ToArray(); } }
    public PortMapping PortMapping { get { lock (Gate) return _portMapping; } }

    // ---- events ---------------------------------------------------------

    public event EventHandler<CoreState>? StateChanged;
    public event EventHandler<string?>? KeyStoreWaiting;
    public event EventHandler<BeamStatus>? StatusChanged;
    public event EventHandler<Activity>? ActivityChanged;
    public event EventHandler<IReadOnlyList<TrustedDevice>>? DevicesChanged;
    public event EventHandler<IReadOnlyList<NearbyDevice>>? NearbyChanged;
    public event EventHandler<PairingUpdate>? PairingUpdated;
    public event EventHandler<PairingRequest>? PairingRequested;
    public event EventHandler<PairingVerification>? PairingVerify;
    public event EventHandler<PairingResult>? PairingFinished;
    public event EventHandler<TransferOffer>? OfferReceived;
    public event EventHandler<TransferInfo>? TransferUpdated;
    public event EventHandler<PairingCode>? PairingCodeReceived;
    public event EventHandler<ConnectUpdate>? ConnectUpdated;
    public event EventHandler<IReadOnlyDictionary<string, DeviceReachability>>? ReachabilityChanged;
    public event EventHandler<IReadOnlyList<QueueJob>>? QueueChanged;
    public event EventHandler<Diagnostics>? DiagnosticsUpdated;
    public event EventHandler<PortMapping>? PortMappingChanged;
    public event EventHandler<DeviceCheck>? DeviceChecked;
    public event EventHandler<PairingPeer>? PairingPeerKnown;
    public event EventHandler<TextMessage>? TextReceived;
    public event EventHandler<EventArgs>? HistoryChanged;
    public event EventHandler<GuestSession>? GuestUpdated;
    public event EventHandler<GuestEnd>? GuestEnded;

    protected void OnPortMapping(PortMapping m)
    {
        lock (Gate) _portMapping = m;
        Raise(PortMappingChanged, m);
    }

    // Core callbacks arrive on the reader thread. Read the captured context once and post to
    // it when there is one; without one, deliver right here.
    private void Raise<T>(EventHandler<T>? handler, T arg)
    {
        if (handler is null) return;
        // The context is read once into a local so a concurrent EventContext set cannot switch the
        // target between the null check and the Post.
        var context = _context;
        if (context is null)
        {
            Invoke(handler, arg);
            return;
        }

        context.Post(_ => Invoke(handler, arg), null);
    }

    // A throwing subscriber ends the same way for every dispatch path: the rest of the chain
    // still runs, and the service decides what, if anything, is worth telling the user.
    private void Invoke<T>(EventHandler<T> handler, T arg)
    {
        // Each subscriber is called on its own, so one that throws does not stop the others. The
        // failure goes to OnHandlerFailed, which does nothing unless overridden.
        foreach (var one in handler.GetInvocationList())
        {
            try { ((EventHandler<T>)one).Invoke(this, arg); }
            catch (Exception ex) { OnHandlerFailed(ex); }
        }
    }

    protected virtual void OnHandlerFailed(Exception error) { }

    // True once this install has discarded its old identity. Until the settings answer we
    // don't know, so the banner waits rather than flashes.
    public bool IdentityReset { get; protected set; }

    protected void OnDiagnostics(Diagnostics d) => Raise(DiagnosticsUpdated, d);
    protected void OnDeviceChecked(DeviceCheck c) => Raise(DeviceChecked, c);

    protected void OnPairingPeer(PairingPeer p)
    {
        Update(p.PairingId, s => s with { Peer = p, Role = p.Role, Entry = p.Entry });
        Raise(PairingPeerKnown, p);
    }

    public IReadOnlyList<QueueJob> Jobs { get { lock (Gate) return _jobs; } }

    protected void OnQueue(IReadOnlyList<QueueJob> jobs)
    {
        lock (Gate)
        {
            _jobs = jobs;
            // Queue names only fill gaps. An id that already has names keeps them, and jobs with
            // no names add nothing.
            foreach (var j in jobs)
            {
                var names = j.TopLevelNames;
                if (names.Count == 0) continue;
                foreach (var d in j.Destinations)
                    if (!_names.ContainsKey(d.TransferId)) _names[d.TransferId] = names;
            }
            // Every stored row is re-overlaid so names that just became known appear on rows that
            // already exist. No TransferUpdated is raised for them.
            for (var i = 0; i < _transfers.Count; i++)
                _transfers[i] = WithNames(_transfers[i]);
        }
        Raise(QueueChanged, jobs);
    }

    // ---- plumbing -------------------------------------------------------

    /// <summary>Capture the UI context. Call once, on the UI thread, before subscribing.</summary>
    protected void CaptureContext() => _context ??= SynchronizationContext.Current;

    // The context events are posted to. Public so a caller that *wants* to own the threading
    // model can set one explicitly.
    public SynchronizationContext? EventContext
    {
        get => _context;
        set => _context = value;
    }

    protected void SetState(CoreState state, BeamError? error = null)
    {
        lock (Gate)
        {
            // A repeat of the same state and error raises nothing. A changed error alone, with the
            // same state, still raises StateChanged.
            if (_state == state && Equals(_coreError, error)) return;
            _state = state;
            _coreError = error;
        }
        Raise(StateChanged, state);
    }

    protected void OnKeyStoreWaiting(string? backend) =>
        Raise(KeyStoreWaiting, backend);

    protected void OnStatus(BeamStatus s)
    {
        lock (Gate)
        {
            // Status carries no network answer; once settings reports it, every later poll
            // would otherwise erase it with the "unknown" that older cores send.
            if (_settingsKnown) s = s with { InternetReachable = _internetReachable };
            _status = s;
        }
        Raise(StatusChanged, s);
    }

    // Remember the one setting the status poll can't see. Re-publish so a value learned
    // after the first status is not thrown away.
    protected void NoteSettings(BeamSettings settings)
    {
        BeamStatus? republish;
        lock (Gate)
        {
            // The first settings answer always republishes, even when it matches the default
            // false, because status polls before it were not overridden.
            var changed = !_settingsKnown || _internetReachable != settings.InternetReachable;
            _settingsKnown = true;
            _internetReachable = settings.InternetReachable;
            republish = changed ? _status : null;
        }
        // OnStatus takes Gate again, so it is called after the lock is released. A status that
        // never arrived leaves nothing to republish.
        if (republish is not null) OnStatus(republish);
    }

    protected void OnActivity(Activity a)
    {
        lock (Gate)
        {
            if (_activity == a) return;
            _activity = a;
        }
        Raise(ActivityChanged, a);
    }

    protected void OnDevices(IReadOnlyList<TrustedDevice> list)
    {
        lock (Gate)
        {
            // No connected secret is on disk for these, so nothing — including a "connected"
            // the core answered from its cache — means they are connectable.
            if (_noPairSecret.Count > 0)
                list = list
                    .Select(d => d.CanConnectNow != false && _noPairSecret.Contains(d.DeviceId)
                        ? d with { CanConnectNow = false }
                        : d)
                    .ToArray();
            _devices = list;
        }
        // DevicesChanged is raised before the reachability update, so its handlers may see
        // ReachabilityByDevice still reflecting the previous device list.
        Raise(DevicesChanged, list);
        UpdateReachability();
    }

    protected void OnNearby(IReadOnlyList<NearbyDevice> list)
    {
        lock (Gate) _nearby = list;
        Raise(NearbyChanged, list);
    }

    // A finished entry stays in `_transfers` like an in-flight one,
    // so the row is not the last sign of an entry
    // the user never noticed finish.
    protected void OnTransfer(TransferInfo t)
    {
        lock (Gate) t = Upsert(t);
        Raise(TransferUpdated, t);
    }

    // The names a result came back with, keyed by transfer id so a late result for the same
    // transfer (events are not ordered) still wins if it carries any.
    protected void RememberNames(string transferId, IReadOnlyList<string> names)
    {
        if (names.Count == 0) return;
        lock (Gate)
        {
            _names[transferId] = names;
            var i = _transfers.FindIndex(x => x.TransferId == transferId);
            if (i >= 0) _transfers[i] = _transfers[i] with { TopLevelNames = names };
        }
    }

    // A remembered name beats an absent one. Applied on every event so a backfilled result,
    // which arrives as a bare row (results carry no names), does not erase what the offer —
    // or an earlier finished send — already named the transfer.
    private TransferInfo WithNames(TransferInfo t)
    {
        // A row that carries names also refreshes the cache, so the newest non-empty names win.
        if (t.TopLevelNames.Count > 0) { _names[t.TransferId] = t.TopLevelNames; return t; }
        return _names.TryGetValue(t.TransferId, out var names) ? t with { TopLevelNames = names } : t;
    }

    private TransferInfo Upsert(TransferInfo t)
    {
        t = WithNames(t);
        var i = _transfers.FindIndex(x => x.TransferId == t.TransferId);
        if (i >= 0) _transfers[i] = t; else _transfers.Add(t);
        return t;
    }

    // Replace the list wholesale, so it and the entries later events alter cannot drift
    // apart. Names are overlaid here too, since this is the path a screen's first load takes.
    protected void SetTransfers(IEnumerable<TransferInfo> list)
    {
        lock (Gate)
        {
            // No event is raised here. Subscribers learn of the new list only through later
            // TransferUpdated events or by reading Transfers.
            _transfers.Clear();
            _transfers.AddRange(list.Select(WithNames));
        }
    }

    protected void RemoveTransferRow(string transferId)
    {
        lock (Gate) _transfers.RemoveAll(t => t.TransferId == transferId);
    }

    protected void RemoveFinishedTransfers()
    {
        lock (Gate) _transfers.RemoveAll(t => t.IsFinal);
    }

    // An offer's top-level names are remembered before its row is stored, so the row
    // raised with the offer already carries them.
    protected void OnOffer(TransferOffer o)
    {
        lock (Gate)
        {
            // The cache is written first so the Upsert just below picks the names up.
            if (o.TopLevel.Count > 0) _names[o.Transfer.TransferId] = o.TopLevel;
            o = o with { Transfer = Upsert(o.Transfer) };
        }
        Raise(OfferReceived, o);
    }

    public PairingCode? ActivePairingCode { get { lock (Gate) return _activeCode; } }

    // ---- per-device status ----------------------------------------------

    public IReadOnlyDictionary<string, ConnectUpdate> Connections
    {
        get { lock (Gate) return new Dictionary<string, ConnectUpdate>(_connects); }
    }

    public PairingSession? GetPairing(string pairingId)
    {
        lock (Gate) return _sessions.TryGetValue(pairingId, out var s) ? s : null;
    }

    // Lookup-or-insert has to run under the lock that writes: half a pairing's events arrive
    // on the core's read thread (PairingCode) and half on the service's reader, and a torn
    // read costs a session's events.
    private PairingSession Session(string id) =>
        _sessions.TryGetValue(id, out var s) ? s : _sessions[id] = new PairingSession { PairingId = id };

    private void Update(string id, Func<PairingSession, PairingSession> change)
    {
        lock (Gate)
        {
            _sessions[id] = change(Session(id));
            // Sessions end up in the map without a paired completion to end them,
            // and a listener polling short-lived pairings must not see them grow forever.
            if (_sessions.Count > 64)
                foreach (var finishedId in _sessions.Values.Where(x => x.IsFinished)
                                            .Take(_sessions.Count - 64).Select(x => x.PairingId).ToList())
                    _sessions.Remove(finishedId);
        }
    }

    protected void OnPairingUpdated(PairingUpdate u)
    {
        Update(u.PairingId, s => s with { State = u.State, Role = u.Role, Entry = u.Entry });
        Raise(PairingUpdated, u);
    }

    protected void OnPairingRequest(PairingRequest r)
    {
        Update(r.PairingId, s => s with { Request = r, Entry = r.Entry, Role = PairingRole.Inviter });
        // An incoming request for the active code's pairing consumes that code, so it is no longer
        // offered as active.
        lock (Gate) { if (_activeCode?.PairingId == r.PairingId) _activeCode = null; }
        Raise(PairingRequested, r);
    }

    protected void OnPairingVerify(PairingVerification v)
    {
        Update(v.PairingId, s => s with { Verification = v, State = PairingState.VerifyingDeviceIdentity });
        Raise(PairingVerify, v);
    }

    protected void OnPairingFinished(PairingResult r)
    {
        List<TaskCompletionSource<PairingCode>>? waiters;
        BeamError error;
        lock (Gate)
        {
            // Update takes Gate again while it is already held here; Monitor locks are re-entrant,
            // so the session write, the active-code clear and the waiter removal are one atomic
            // step.
            Update(r.PairingId, s => s with
            {
                Result = r,
                State = r.Ok ? PairingState.Completed : PairingState.Failed,
            });
            if (_activeCode?.PairingId == r.PairingId) _activeCode = null;
            // A pairing that came back with a device clears that device's missing-secret mark.
            if (r.Device is { } d) _noPairSecret.Remove(d.DeviceId);
            // Waiters are taken out under the lock but failed outside it, so their continuations
            // never run while Gate is held.
            _codeWaiters.Remove(r.PairingId, out waiters);
        }

        // A pairing that ends before the code ever appears must fail the `pair code` call
        // (web raises "cancelled" here), not leave it hanging until its core timeout.
        error = r.Error ?? new BeamError("cancelled", "the pairing ended before a code was shown");
        foreach (var tcs in waiters ?? [])
            tcs.TrySetException(new BeamException(error));

        Raise(PairingFinished, r);
    }

    // Fill in what older cores leave out of a code, then hand it to everyone waiting for it
    // before publishing it.
    protected void OnPairingCode(PairingCode code)
    {
        // An empty display string falls back to the raw code, so the display is never blank when
        // the code is not.
        if (code.CodeDisplay.Length == 0) code = code with { CodeDisplay = code.Code };
        code = code with
        {
            EndsAt = code.EndsAt
                ?? DateTimeOffset.UtcNow.AddSeconds(code.Seconds),
        };
        List<TaskCompletionSource<PairingCode>>? waiters;
        lock (Gate)
        {
            Update(code.PairingId, s => s with
            {
                Code = code,
                Role = PairingRole.Inviter,
                Entry = EntryPath.Code,
            });
            // Any new code replaces the active one, whichever pairing it belongs to.
            _activeCode = code;
            _codeWaiters.Remove(code.PairingId, out waiters);
        }
        foreach (var tcs in waiters ?? [])
            tcs.TrySetResult(code);
        Raise(PairingCodeReceived, code);
    }

    // Wait until the core reports the code for this pairing. The code may be reported on
    // another thread, so the caller waits on a completion rather than on the event.
    protected async Task<PairingCode> WaitForCodeAsync(string pairingId, TimeSpan timeout, CancellationToken ct)
    {
        // Continuations run asynchronously because TrySetResult is called from the core's reader
        // thread. Without this the awaiting caller would resume inline on that thread.
        TaskCompletionSource<PairingCode> tcs =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (Gate)
        {
            // A `code` update can land before this call, in which case the core's read thread
            // already announced and there is nothing left to wait for.
            if (_sessions.TryGetValue(pairingId, out var s))
            {
                if (s.Code is { } c) return c;
                // The session ended without ever showing a code. Waiting would only turn
                // the peer's real error into a timeout.
                if (s.Result is { } r)
                    throw new BeamException(r.Error
                        ?? new BeamError("cancelled", "the pairing ended before a code was shown"));
            }
            if (!_codeWaiters.TryGetValue(pairingId, out var list))
                _codeWaiters[pairingId] = list = [];
            list.Add(tcs);
        }
        try
        {
            // WaitAsync throws TimeoutException only on timeout. Cancellation through ct surfaces
            // as OperationCanceledException and is not turned into core_timeout.
            return await tcs.Task.WaitAsync(timeout, ct);
        }
        catch (TimeoutException)
        {
            throw new BeamException("core_timeout",
                "the core did not report the pairing code in time");
        }
        finally
        {
            // Runs on success, timeout and cancellation alike. Remove returns false when
            // OnPairingCode or OnPairingFinished already took the whole list, so the key is
            // dropped only when this waiter was the last one in a list still present.
            lock (Gate)
            {
                if (_codeWaiters.TryGetValue(pairingId, out var list) && list.Remove(tcs) && list.Count == 0)
                    _codeWaiters.Remove(pairingId);
            }
        }
    }

    protected void OnConnectUpdate(ConnectUpdate u)
    {
        lock (Gate)
        {
            _connects[u.DeviceId] = u;
            // A connected update with no path is stored as Unknown, which Reach ignores, so the
            // device falls back to the core's verdict. States other than Connected, Failed and
            // Disconnected leave _live untouched.
            if (u.State == ConnectState.Connected)
                _live[u.DeviceId] = u.Path ?? PathKind.Unknown;
            else if (u.State is ConnectState.Failed or ConnectState.Disconnected)
                _live.Remove(u.DeviceId);
        }
        Raise(ConnectUpdated, u);
        UpdateReachability();
    }

    public IReadOnlyDictionary<string, DeviceReachability> ReachabilityByDevice { get { lock (Gate) return _reach; } }

    /// <summary>
    /// What the device list shows for one device; an unknown one reads as a bare entry.
    /// </summary>
    public DeviceReachability GetReachability(string deviceId)
    {
        lock (Gate) return _reach.TryGetValue(deviceId, out var r) ? r : new() { DeviceId = deviceId };
    }

    // `connection_status` is refreshed by listing devices; an older core sends only the
    // terminal events, so a device that goes down without failing would otherwise read Live
    // forever.
    protected void SetLiveConnections(IEnumerable<DeviceConnection> list)
    {
        lock (Gate)
        {
            // The list replaces all live entries, so a device left out of it stops reading Live.
            _live.Clear();
            foreach (var c in list) _live[c.DeviceId] = c.Path ?? PathKind.Unknown;
        }
        UpdateReachability();
    }

    private void UpdateReachability()
    {
        Dictionary<string, DeviceReachability> next;
        bool changed;
        lock (Gate)
        {
            // Reachability is rebuilt from the trusted list only. A live connection to a device
            // that is not in _devices never appears in the map.
            next = _devices.ToDictionary(d => d.DeviceId, Reach);
            // The map is compared by value per device, so a rebuilt but identical map raises
            // nothing. Value equality of DeviceReachability is assumed to make that comparison
            // meaningful.
            changed = next.Count != _reach.Count
                || next.Any(kv => !_reach.TryGetValue(kv.Key, out var old) || old != kv.Value);
            if (changed) _reach = next;
        }
        if (changed) Raise(ReachabilityChanged, next);
    }

    private DeviceReachability Reach(TrustedDevice d)
    {
        // A live connection with a real path outranks everything. A live entry whose path is None
        // falls through to the core's verdict.
        if (_live.TryGetValue(d.DeviceId, out var path) && path != PathKind.Unknown)
            return new()
            {
                DeviceId = d.DeviceId, State = DeviceReachability.Of(path), Path = path, Live = true,
            };

        // The core's own verdict comes next.
        if (d.Reachability is { } r) return new()
        {
            DeviceId = d.DeviceId, State = r, Path = d.Path, Live = d.ConnectedNow,
        };

        // Older core: build it from what it reported.
        var state = d.LastStatus switch
        {
            LastStatus.Connected => d.Path is { } p and not PathKind.Unknown ? DeviceReachability.Of(p)
                            : d.Addresses.Count > 0 && DeviceReachability.KindOf(d.Addresses[0]) is { } l and not PathKind.Unknown
                                ? DeviceReachability.Of(l)
                                : Reachability.Unknown,
            LastStatus.Unreachable or LastStatus.IdentityMismatch or LastStatus.NotTrusted => Reachability.NotReachable,
            _ => Reachability.Unknown,
        };
        return new() { DeviceId = d.DeviceId, State = state };
    }

    // A device with no connected secret must read as not connectable until it pairs again,
    // so the device list is re-published with that mark applied.
    protected void MarkPairAgainToConnect(string deviceId)
    {
        IReadOnlyList<TrustedDevice> devices;
        lock (Gate)
        {
            _noPairSecret.Add(deviceId);
            // The current list is re-run through OnDevices so the new mark applies at once and
            // reachability is recomputed.
            devices = _devices;
        }
        OnDevices(devices);
    }

    // ---- commands the interface also drives by event --------------------

    // The legacy overload kept so older callers still link; new callers say what the text is.
    [Obsolete("Use SendTextAsync(deviceIds, text, hint, fromClipboard)")]
    public Task<SendResult> SendTextAsync(
        IReadOnlyList<string> deviceIds, string text, TextKind kind, bool queue, CancellationToken ct = default) =>
        SendTextAsync(deviceIds, text, kind == TextKind.Unknown ? null : kind, false, ct);

    // The pre-v2 history shape, for the listeners that only want the entries: the first page
    // of history, ignoring cursors and filters the old clients could not express.
    public async Task<IReadOnlyList<HistoryEntry>> ListHistoryAsync(CancellationToken ct = default) =>
        (await ListHistoryAsync(new(), ct)).Entries;

    // ---- history and guest sessions ---------------------------------------
    public int HistoryTotal { get { lock (Gate) return _historyTotal; } }

    protected void OnTextReceived(TextMessage m)
    {
        // A text without a transfer id is raised but not stored as a transfer row.
        if (m.Transfer.TransferId.Length > 0) OnTransfer(m.Transfer);
        Raise(TextReceived, m);
    }

    protected void OnHistoryChanged(int? total = null)
    {
        // A null total raises the change without touching the stored count.
        if (total is { } t) lock (Gate) _historyTotal = t;
        Raise(HistoryChanged, EventArgs.Empty);
    }

    // Records the history total a send reported, without raising a change.
    protected void NoteHistoryTotal(int total)
    {
        lock (Gate) _historyTotal = total;
    }

    public IReadOnlyList<GuestSession> GuestSessions { get { lock (Gate) return _guests.ToArray(); } }

    protected void OnGuestUpdated(GuestSession s)
    {
        lock (Gate)
        {
            var i = _guests.FindIndex(g => g.SessionId == s.SessionId);
            // Upsert by session id keeps one row per guest session.
            if (i >= 0) _guests[i] = s; else _guests.Add(s);
        }
        Raise(GuestUpdated, s);
    }

    protected void OnGuestEnded(GuestEnd e)
    {
        lock (Gate) _guests.RemoveAll(g => g.SessionId == e.SessionId);
        Raise(GuestEnded, e);
    }

    protected void SetGuests(IEnumerable<GuestSession> list)
    {
        lock (Gate) { _guests.Clear(); _guests.AddRange(list); }
    }

    // ---- commands the concrete service carries out ----------------------

    public abstract bool SupportsPairingCode { get; }

    public abstract Task<SendResult> SendTextAsync(
        IReadOnlyList<string> deviceIds, string text, TextKind? hint = null, bool fromClipboard = false,
        CancellationToken ct = default);
    public abstract Task<TextPreview> PreviewTextAsync(string text, CancellationToken ct = default);
    public abstract Task<TextMessage> GetTextAsync(string transferId, CancellationToken ct = default);
    public abstract Task<SavedText> SaveTextAsync(
        string transferId, string? destination = null, string? name = null, CancellationToken ct = default);
    public abstract Task<SendResult> SendClipboardFilesAsync(
        IReadOnlyList<string> deviceIds, IReadOnlyList<string> paths, CancellationToken ct = default);
    public abstract Task<HistoryPage> ListHistoryAsync(HistoryQuery query, CancellationToken ct = default);
    public abstract Task RemoveHistoryEntryAsync(string entryId, CancellationToken ct = default);
    public abstract Task<int> ClearHistoryAsync(CancellationToken ct = default);
    public abstract Task<SendResult> RetryHistoryEntryAsync(string entryId, CancellationToken ct = default);
    public abstract Task<QuitCheck> PrepareQuitAsync(CancellationToken ct = default);

    public abstract Task<GuestInvitation> CreateGuestInvitationAsync(
        GuestVia via, int? seconds = null, IReadOnlyList<string>? addresses = null, CancellationToken ct = default);
    public abstract Task<string> JoinGuestAsync(GuestJoin way, CancellationToken ct = default);
    public abstract Task<string> GuestSendFilesAsync(
        string sessionId, IReadOnlyList<string> paths, bool endWhenDone = true, CancellationToken ct = default);
    public abstract Task<string> GuestSendTextAsync(
        string sessionId, string text, TextKind? hint = null, bool fromClipboard = false, bool endWhenDone = true,
        CancellationToken ct = default);
    public abstract Task<IReadOnlyList<GuestSession>> ListGuestsAsync(CancellationToken ct = default);
    public abstract Task EndGuestSessionAsync(string sessionId, CancellationToken ct = default);
    public abstract Task ResumeGuestSessionAsync(string sessionId, CancellationToken ct = default);

    public abstract Task StartAsync(CancellationToken ct = default);
    public abstract Task StopAsync();
    public abstract Task RestartAsync(CancellationToken ct = default);
    public abstract Task<BeamStatus> GetStatusAsync(CancellationToken ct = default);
    public abstract Task<Activity> GetActivityAsync(CancellationToken ct = default);
    public abstract Task<CryptoInfo> GetCryptoInfoAsync(CancellationToken ct = default);
    public abstract Task<BeamSettings> GetSettingsAsync(CancellationToken ct = default);
    public abstract Task<BeamSettings> UpdateSettingsAsync(SettingsChange change, CancellationToken ct = default);

    public abstract Task<IReadOnlyList<TrustedDevice>> ListDevicesAsync(CancellationToken ct = default);
    public abstract Task RenameDeviceAsync(string deviceId, string name, CancellationToken ct = default);
    public abstract Task RevokeDeviceAsync(string deviceId, CancellationToken ct = default);
    public abstract Task SetDeviceRequireApprovalAsync(string deviceId, bool requireApproval, CancellationToken ct = default);
    public abstract Task SetDeviceAddressesAsync(
        string deviceId, IReadOnlyList<string> addresses, CancellationToken ct = default);
    public abstract Task<IReadOnlyList<NearbyDevice>> ListNearbyAsync(CancellationToken ct = default);

    public abstract Task<int> OpenPairingAsync(int? seconds = null, CancellationToken ct = default);
    public abstract Task ClosePairingAsync(CancellationToken ct = default);
    public abstract Task<Invitation> CreateInvitationAsync(
        int? seconds = null, IReadOnlyList<string>? addresses = null, CancellationToken ct = default);
    public abstract Task<string> PairWithInvitationAsync(string invitation, CancellationToken ct = default);
    public abstract Task<string> PairWithNearbyAsync(string shortId, CancellationToken ct = default);
    public abstract Task<string> PairWithAddressAsync(IReadOnlyList<string> addresses, CancellationToken ct = default);
    public abstract Task<PairingCode> CreatePairingCodeAsync(CancellationToken ct = default);
    public abstract Task<string> PairWithCodeAsync(string code, CancellationToken ct = default);
    public abstract Task CancelPairingCodeAsync(CancellationToken ct = default);
    public abstract Task<PairingCode?> GetPairingCodeAsync(CancellationToken ct = default);

    public abstract Task ConnectNowAsync(string deviceId, CancellationToken ct = default);
    public abstract Task CancelConnectAsync(string deviceId, CancellationToken ct = default);
    public abstract Task<IReadOnlyList<DeviceConnection>> ListConnectionsAsync(CancellationToken ct = default);

    public abstract Task PauseTransferAsync(string transferId, CancellationToken ct = default);
    public abstract Task ResumeTransferAsync(string transferId, CancellationToken ct = default);
    public abstract Task RetryTransferAsync(string transferId, CancellationToken ct = default);
    public abstract Task<SendResult> SendToAsync(
        IReadOnlyList<string> deviceIds, IReadOnlyList<string> paths, bool queue = true, CancellationToken ct = default);
    public abstract Task RemoveTransferAsync(string transferId, CancellationToken ct = default);
    public abstract Task<IReadOnlyList<QueueJob>> ListQueueAsync(CancellationToken ct = default);
    public abstract Task NetworkChangedAsync(string? reason = null, CancellationToken ct = default);

    public abstract Task ApprovePairingAsync(string pairingId, bool approve, CancellationToken ct = default);
    public abstract Task ConfirmPairingAsync(string pairingId, bool matches, CancellationToken ct = default);
    public abstract Task<string> SendAsync(
        string deviceId, IReadOnlyList<string> paths, string? address = null, CancellationToken ct = default);
    public abstract Task RespondOfferAsync(
        string transferId, bool accept, string? destination = null, CollisionRule? collisionRule = null,
        CancellationToken ct = default);

    public abstract Task StartWithNewIdentityAsync(bool keepDevices, CancellationToken ct = default);
    public abstract Task<IdentityResetResult> ResetIdentityAsync(bool keepDevices, CancellationToken ct = default);
    public abstract Task<Diagnostics> GetDiagnosticsAsync(CancellationToken ct = default);
    public abstract Task<Diagnostics> AskReflectorAsync(CancellationToken ct = default);
    public abstract Task AddDeviceAddressesAsync(
        string deviceId, IReadOnlyList<string> addresses, CancellationToken ct = default);
    public abstract Task RemoveDeviceAddressAsync(string deviceId, string address, CancellationToken ct = default);
    public abstract Task<string> CreateConnectionDetailsAsync(
        IReadOnlyList<string>? addresses = null, CancellationToken ct = default);
    public abstract Task<string> ApplyConnectionDetailsAsync(string details, CancellationToken ct = default);
    public abstract Task CheckDeviceAsync(string deviceId, CancellationToken ct = default);
    public abstract Task<RepairResult> RepairDeviceAsync(string deviceId, RepairWay way, CancellationToken ct = default);
    public abstract Task CancelPairingAsync(string pairingId, CancellationToken ct = default);
    public abstract Task SetDeviceReceivePolicyAsync(string deviceId, ReceivePolicy policy, CancellationToken ct = default);
    public abstract Task SetDeviceReceiveDirAsync(string deviceId, string directory, CancellationToken ct = default);
    public abstract Task<PortMapping> GetPortMappingAsync(CancellationToken ct = default);

    public abstract Task CancelTransferAsync(string transferId, CancellationToken ct = default);
    public abstract Task<IReadOnlyList<TransferInfo>> ListTransfersAsync(CancellationToken ct = default);
    public abstract Task<int> ClearFinishedTransfersAsync(CancellationToken ct = default);

    public abstract ValueTask DisposeAsync();
}
