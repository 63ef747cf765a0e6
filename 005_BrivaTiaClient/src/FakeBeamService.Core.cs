/*
 * Simulates the core in memory, so the client can run without one. The constructor builds settings
 * and an identity from FakeOptions and may seed trusted devices and history. StartAsync moves the
 * state from Starting to Ready and publishes status, settings, devices, nearby devices, queue and
 * activity through the base class's callbacks. StopAsync cancels _life, which ends every pending
 * Delay and Run task. The collections below are shared with the other partials and are touched
 * here under Gate. Commands call EnsureReady first, and after a change they republish what they
 * affected.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrivaTia.Client;

/// <summary>
/// The fake's own state and lifecycle: what the other partials read and write, the core
/// commands they leave to this one, and the helpers they share.
/// </summary>
public sealed partial class FakeBeamService : BeamServiceBase
{
    /// <summary>
    /// Fixed at construction; its TimeScale stretches or shrinks every simulated wait.
    /// </summary>
    private readonly FakeOptions _o;
    private BeamSettings _settings;
    private BeamStatus _status;
    private readonly List<TrustedDevice> _devices = [];
    private readonly List<HistoryEntry> _history = [];
    private readonly Dictionary<string, FakePeer> _peers = new();
    private readonly Dictionary<string, GuestSession> _guestSessions = new();
    private readonly Dictionary<string, TransferOffer> _offersWaiting = new();
    private readonly Dictionary<string, TextMessage> _texts = new();
    private readonly Dictionary<string, FakePairing> _pairings = new();
    /// <summary>
    /// Per-id cancellation handles for work in progress; StopAsync empties this map and the next
    /// one.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _running = new();
    private readonly Dictionary<string, CancellationTokenSource> _connecting = new();
    private readonly Dictionary<string, string[]> _sendNames = new();
    private readonly Dictionary<string, CollisionRule> _offerRules = new();
    private readonly Dictionary<string, (IReadOnlyList<string> Paths, long Created)> _jobPaths = new();
    private readonly HashSet<CancellationTokenSource> _pausedAttempts = [];
    private readonly HashSet<string> _endWhenDone = [];
    private readonly HashSet<string> _oneTime = [];
    private readonly HashSet<string> _checking = [];
    private readonly List<(DateTime At, long Bytes)> _autoAccepted = [];
    private readonly List<SentText> _sentTexts = [];
    private FakePairing? _codePairing;
    private string? _repairNext;
    private string _reflectorState = "idle";
    private string? _publicAddress;
    private int _pairingWindowVersion;
    private DateTime? _pairingOpenUntil;
    private DateTime _codeUntil;
    /// <summary>
    /// Replaced on every start, so the cancellation from a stop does not reach work begun after it.
    /// </summary>
    private CancellationTokenSource _life = new();
    /// <summary>
    /// When set, the next start replaces the identity, passing this flag, and then clears it.
    /// </summary>
    private bool? _newIdentity;
    /// <summary>
    /// While it holds a code, every start fails with that code.
    /// </summary>
    private string? _failWith;
    /// <summary>
    /// Limits the seeded sends and the scheduled incoming offer to the first successful start.
    /// </summary>
    private bool _started;

    public FakeBeamService(FakeOptions? options = null)
    {
        _o = options ?? new FakeOptions();
        _failWith = _o.FailWith;
        // The default download folder sits under the system temp directory.
        _settings = new BeamSettings
        {
            DeviceName = _o.DeviceName, LanVisible = _o.LanVisible,
            DownloadDir = Path.Combine(Path.GetTempPath(), "brivatia-fake", "Downloads"),
            PairingServiceEnabled = _o.PairingServiceEnabled,
            // A name that never resolves: the fake plays the service and connects nowhere.
            PairingServiceUrl = _o.PairingServiceEnabled ? "wss://pairing.invalid" : null,
        };
        // The id is 20 random bytes as 40 hex characters. The fingerprint is the SHA-256 of its
        // UTF-8 text, giving 64 hex characters, and the short id is its first 8.
        var id = NewDeviceId();
        var fingerprint = FingerprintOf(id);
        _status = new BeamStatus
        {
            CoreVersion = "fake", ProtocolVersion = 1, DeviceId = id, Fingerprint = fingerprint,
            ShortId = ShortIdOf(fingerprint), Os = OperatingSystem.IsWindows() ? "windows" : "linux",
            KeyStore = OperatingSystem.IsWindows() ? "windows_credential_manager" : "linux_secret_service",
        };
        // Without seeded devices there is no seeded history either, since SeedHistory runs only
        // after this return.
        if (!_o.SeedDevices) return;
        var now = BeamTime.Now();
        Seed("Anna's MacBook", "macos", "192.168.1.23:47470", new FakePeer("Anna's MacBook", "macos", true, PathKind.Lan, 40_000_000), now - 40 * 86_400);
        Seed("Office PC", "windows", "[2a02:1210:77::12]:47470", new FakePeer("Office PC", "windows", true, PathKind.Ipv6Direct, 8_000_000), now - 12 * 86_400);
        Seed("Linux Workstation", "linux", "192.168.1.60:47470", new FakePeer("Linux Workstation", "linux", false, PathKind.Lan, 0), now - 3 * 86_400);
        // Seeded with pairSecret false, so this device alone has CanConnectNow false.
        Seed("Old Laptop", "windows", "192.168.1.77:47470", new FakePeer("Old Laptop", "windows", false, PathKind.Lan, 0), now - 400 * 86_400, pairSecret: false);
        if (_o.SeedTransfers) SeedHistory(now);
    }

    private void Seed(string name, string os, string address, FakePeer peer, long pairedAt, bool pairSecret = true)
    {
        // Each device gets a fresh random id, and the peer stored under the same id decides its
        // reachability.
        var id = NewDeviceId();
        _devices.Add(new TrustedDevice
        {
            DeviceId = id, PeerName = name, LocalName = "", Os = os, Fingerprint = FingerprintOf(id),
            PairedAt = pairedAt, Addresses = [address], CanConnectNow = pairSecret,
            LastStatus = peer.Reachable ? LastStatus.Connected : LastStatus.Unreachable,
            LastConnectedAt = peer.Reachable ? BeamTime.Now() - 600 : pairedAt,
            Path = peer.Reachable ? peer.Path : null,
        });
        _peers[id] = peer;
    }

    // ---- lifecycle -------------------------------------------------------

    public override bool SupportsPairingCode => true;

    public override async Task StartAsync(CancellationToken ct = default)
    {
        // Runs before the Ready check, so even a repeated start captures the caller's context.
        CaptureContext();
        if (State == CoreState.Ready) return;
        _life = new CancellationTokenSource();
        SetState(CoreState.Starting);
        // If ct cancels during this wait, the exception leaves the state at Starting.
        await Task.Delay(Scaled(_o.StartDelay), ct);
        // The state turns Failed with the error before the same error is thrown to the caller.
        if (_failWith is { } code)
        {
            var error = new BeamError(code, "the simulated core failed to start");
            SetState(CoreState.Failed, error);
            throw new BeamException(error);
        }
        if (_newIdentity is { } keep)
        {
            _newIdentity = null;
            NewIdentity(keep);
            IdentityReset = true;
        }
        BeamSettings settings;
        // Settings are read once under the lock; this one snapshot feeds NoteSettings and the
        // port-mapping check.
        lock (Gate) settings = _settings;
        // Every snapshot is published before the state turns Ready, so listeners reacting to Ready
        // find them filled.
        OnStatus(CurrentStatus());
        NoteSettings(settings);
        OnDevices(DevicesSnapshot());
        OnNearby(NearbyNow());
        OnQueue(BuildJobs());
        Recompute();
        SetState(CoreState.Ready);
        if (settings.PortMappingEnabled) SimulatePortMapping(_o.PortMappingOutcome);
        // A restart stops here, so seeds and the scheduled offer happen once per instance.
        if (_started) return;
        _started = true;
        // At least three devices are needed, because the sends go to the first and the third; both
        // are queued, each with a new id.
        if (_o.SeedTransfers && _devices.Count >= 3)
        {
            var samples = Path.Combine(Path.GetTempPath(), "brivatia-fake");
            StartSend(_devices[0].DeviceId, [Path.Combine(samples, "Holiday photos")], NewHexId(), queue: true);
            StartSend(_devices[2].DeviceId, [Path.Combine(samples, "Project plan.pdf")], NewHexId(), queue: true);
        }
        // The wait goes through Delay, so a stop before it ends cancels the offer, and Run ends it
        // quietly.
        if (_o.IncomingOfferAfter is { } after)
            Run(async () =>
            {
                await Delay(after.TotalMilliseconds);
                SimulateIncomingOffer();
            });
    }

    public override Task StopAsync()
    {
        // Cancelling _life ends every Delay and the Run work waiting on it. The per-id handles are
        // then dropped, and EnsureReady throws from here on.
        _life.Cancel();
        lock (Gate)
        {
            _running.Clear();
            _connecting.Clear();
        }
        SetState(CoreState.Stopped);
        return Task.CompletedTask;
    }

    public override async Task RestartAsync(CancellationToken ct = default)
    {
        // _started is already set, so a restart republishes state without repeating seeds.
        await StopAsync();
        await StartAsync(ct);
    }

    public override async ValueTask DisposeAsync() => await StopAsync();

    public override Task<BeamStatus> GetStatusAsync(CancellationToken ct = default)
    {
        EnsureReady();
        return Task.FromResult(CurrentStatus());
    }

    public override Task<Activity> GetActivityAsync(CancellationToken ct = default)
    {
        EnsureReady();
        return Task.FromResult(Activity);
    }

    public override Task<CryptoInfo> GetCryptoInfoAsync(CancellationToken ct = default)
    {
        EnsureReady();
        return Task.FromResult(new CryptoInfo
        {
            Tls = "TLS 1.3", IdentityKeys = "Ed25519", Hash = "SHA-256",
            CipherSuites = ["TLS_AES_256_GCM_SHA384", "TLS_CHACHA20_POLY1305_SHA256"],
            KeyExchangeGroups = ["X25519MLKEM768", "X25519"],
        });
    }

    public override Task<BeamSettings> GetSettingsAsync(CancellationToken ct = default)
    {
        EnsureReady();
        lock (Gate) return Task.FromResult(_settings);
    }

    // ---- trusted devices ---------------------------------------------------

    public override Task<IReadOnlyList<TrustedDevice>> ListDevicesAsync(CancellationToken ct = default)
    {
        EnsureReady();
        return Task.FromResult(DevicesSnapshot());
    }

    public override Task RenameDeviceAsync(string deviceId, string name, CancellationToken ct = default)
    {
        EnsureReady();
        // An empty or null name goes back to the name the device gives itself.
        ReplaceDevice(Device(deviceId) with { LocalName = name?.Trim() ?? "" });
        return Task.CompletedTask;
    }

    public override Task RevokeDeviceAsync(string deviceId, CancellationToken ct = default)
    {
        EnsureReady();
        // Called only for its check: an unknown id throws NotFound before any transfer is touched.
        Device(deviceId);
        // Unfinished transfers with the device end as cancelled by the local side before the
        // device leaves the lists.
        foreach (var t in Transfers.Where(t => t.DeviceId == deviceId && !t.IsFinal))
            EndTransfer(t.TransferId, TransferState.Cancelled, new BeamError("not_trusted", "the device was removed"), Actor.Local);
        lock (Gate)
        {
            _devices.RemoveAll(d => d.DeviceId == deviceId);
            _peers.Remove(deviceId);
        }
        OnDevices(DevicesSnapshot());
        // Nearby is republished, since a nearby entry is marked trusted by matching a device in
        // the list.
        OnNearby(NearbyNow());
        EmitQueue();
        Recompute();
        return Task.CompletedTask;
    }

    public override Task SetDeviceRequireApprovalAsync(string deviceId, bool requireApproval, CancellationToken ct = default)
    {
        EnsureReady();
        ReplaceDevice(Device(deviceId) with { RequireApproval = requireApproval });
        return Task.CompletedTask;
    }

    public override Task SetDeviceReceivePolicyAsync(string deviceId, ReceivePolicy policy, CancellationToken ct = default)
    {
        EnsureReady();
        // Unknown is the zero that the JSON reader gives for a word it does not know, so it is
        // refused and not stored.
        if (policy == ReceivePolicy.Unknown) throw Invalid("\"receive_policy\" must be default, ask or auto");
        ReplaceDevice(Device(deviceId) with { ReceivePolicy = policy });
        return Task.CompletedTask;
    }

    public override Task SetDeviceReceiveDirAsync(string deviceId, string directory, CancellationToken ct = default)
    {
        EnsureReady();
        var device = Device(deviceId);
        // An empty or null folder goes back to the general download folder.
        if (directory is { Length: > 0 } && !Path.IsPathFullyQualified(directory))
            throw Invalid("the folder must be an absolute path");
        // An empty string is stored as null, the same as no folder.
        ReplaceDevice(device with { ReceiveDir = directory is { Length: > 0 } ? directory : null });
        return Task.CompletedTask;
    }

    // ---- shared helpers ----------------------------------------------------

    private static BeamException Invalid(string message) => new(ErrorCodes.InvalidRequest, message);

    private static BeamException NotFound(string message) => new(ErrorCodes.NotFound, message);

    private void EnsureReady()
    {
        if (State != CoreState.Ready) throw new BeamException(ErrorCodes.CoreUnavailable, "the core is not running");
    }

    /// <summary>
    /// 8 random bytes as 16 lowercase hex characters.
    /// </summary>
    private static string NewHexId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    private static string NewDeviceId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20));

    private static string FingerprintOf(string deviceId) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(deviceId)));

    private static string ShortIdOf(string fingerprint) => fingerprint[..8];

    /// <summary>
    /// Negative scales are clamped to zero, making waits immediate; at 0.5 a 2-second delay lasts 1
    /// second.
    /// </summary>
    private TimeSpan Scaled(TimeSpan span) => span * Math.Max(_o.TimeScale, 0);

    /// <summary>A wait on the fake's clock, ended by the token or by stopping the service.</summary>
    private async Task Delay(double ms, CancellationToken ct = default)
    {
        // Either token cancelling throws OperationCanceledException; the linked source is disposed
        // when the wait ends.
        using var both = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
        await Task.Delay(Scaled(TimeSpan.FromMilliseconds(ms)), both.Token);
    }

    /// <summary>Runs simulated work beside the caller; a stop ends it quietly.</summary>
    private void Run(Func<Task> work) => _ = Task.Run(async () =>
    {
        // Cancellation is the normal end after a stop and is swallowed; any other exception goes
        // to OnHandlerFailed instead of vanishing with the unobserved task.
        try { await work(); }
        catch (OperationCanceledException) { }
        catch (Exception e) { OnHandlerFailed(e); }
    });

    private TrustedDevice Device(string deviceId)
    {
        // An unknown id throws NotFound.
        lock (Gate)
            return _devices.FirstOrDefault(d => d.DeviceId == deviceId) ?? throw NotFound("no such device");
    }

    /// <summary>Stores the device, in place of the one with its id, and publishes the list.</summary>
    private void ReplaceDevice(TrustedDevice device)
    {
        lock (Gate)
        {
            var i = _devices.FindIndex(d => d.DeviceId == device.DeviceId);
            // An id not yet in the list is appended.
            if (i >= 0) _devices[i] = device; else _devices.Add(device);
        }
        OnDevices(DevicesSnapshot());
    }

    private IReadOnlyList<TrustedDevice> DevicesSnapshot()
    {
        // Counts unfinished sends per device from Transfers before Gate is taken; WithLiveState
        // then applies those counts to each stored device.
        var pending = Transfers.Where(t => !t.IsFinal && t.Direction == TransferDirection.Send)
            .GroupBy(t => t.DeviceId).ToDictionary(g => g.Key, g => g.Count());
        lock (Gate) return [.. _devices.Select(d => WithLiveState(d, pending))];
    }

    /// <summary>What this computer says of itself now: the identity, and the settings it runs with.</summary>
    private BeamStatus CurrentStatus()
    {
        lock (Gate)
        {
            // A null LanBrowse means browsing follows visibility.
            var browse = _settings.LanBrowse ?? _settings.LanVisible;
            // A port of zero means the default port.
            var port = _settings.ListenPort == 0 ? 47470 : _settings.ListenPort;
            // PairingOpenSecs divides the remaining real time by TimeScale and rounds up, so 5
            // real seconds at scale 0.5 read as 10. The small floor keeps a zero scale from
            // dividing by zero, and the value is null once the window has passed or was never
            // opened.
            return _status with
            {
                DeviceName = _settings.DeviceName ?? "", ListenPort = port,
                ListenAddresses = [$"192.168.1.42:{port}", $"[2a02:1210:5c0e:4a00::1b07]:{port}"],
                LanVisible = _settings.LanVisible, LanBrowse = browse,
                DiscoveryActive = _settings.LanVisible || browse,
                DiscoveryAnnouncing = _settings.LanVisible, DiscoveryBrowsing = browse,
                PairingOpenSecs = _pairingOpenUntil is { } until && until > DateTime.UtcNow
                    ? (int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds / Math.Max(_o.TimeScale, 0.000001)) : null,
                InternetReachable = _settings.InternetReachable,
            };
        }
    }

    /// <summary>The computers the local network shows now; a trusted one is marked as such.</summary>
    private IReadOnlyList<NearbyDevice> NearbyNow()
    {
        lock (Gate)
        {
            // Empty unless devices were seeded and browsing is on, by the same fallback as
            // CurrentStatus.
            if (!_o.SeedDevices || !(_settings.LanBrowse ?? _settings.LanVisible)) return [];
            // The short id hashes the name, not a device id; a name equal to a trusted device's
            // peer name carries that device's id.
            NearbyDevice Near(string name, string address) => new()
            {
                ShortId = ShortIdOf(FingerprintOf(name)), Name = name, Addresses = [address], Protocol = 1,
                TrustedDeviceId = _devices.FirstOrDefault(d => d.PeerName == name)?.DeviceId,
            };
            return [Near("Kitchen iMac", "192.168.1.31:47470"), Near("Anna's MacBook", "192.168.1.23:47470")];
        }
    }

    private bool OpenFolderSetting()
    {
        lock (Gate) return _settings.OpenFolderAfterReceive;
    }

    /// <summary>Publishes the activity that the transfers, offers, pairings and sessions add up to.</summary>
    private void Recompute()
    {
        // Transfers is read before taking Gate; only the waiting maps are counted under it.
        var all = Transfers;
        int offers, pairings, guests;
        lock (Gate)
        {
            offers = _offersWaiting.Count;
            // && binds tighter than ||: a pairing waits if this side invited and has not approved,
            // or if identity verification is not yet confirmed here. Ended pairings never count.
            pairings = _pairings.Values.Count(p => !p.Ended && (p.State == PairingState.AwaitingPairingApproval
                && p.Role == PairingRole.Inviter && !p.Approved
                || p.State == PairingState.VerifyingDeviceIdentity && !p.ConfirmedHere));
            guests = _guestSessions.Count;
        }
        static bool Moving(TransferInfo t) =>
            t.State is TransferState.Transferring or TransferState.Resuming or TransferState.VerifyingIntegrity;
        // Only unfinished transfers count toward any total.
        var live = all.Where(t => !t.IsFinal).ToArray();
        var activity = new Activity
        {
            Sending = live.Count(t => t.Direction == TransferDirection.Send),
            Receiving = live.Count(t => t.Direction == TransferDirection.Receive),
            ActiveSending = live.Count(t => t.Direction == TransferDirection.Send && Moving(t)),
            ActiveReceiving = live.Count(t => t.Direction == TransferDirection.Receive && Moving(t)),
            OffersWaiting = offers, PairingsWaiting = pairings, GuestSessions = guests,
            Queued = live.Count(t => t.State is TransferState.WaitingForDevice or TransferState.Paused),
            NeedsAttention = live.Count(t => t.State == TransferState.NeedsAttention),
        };
        // The first case that applies wins: moving transfers, then attention (transfers needing
        // it, offers or pairings), then queued, then idle. One queued send with one offer waiting
        // gives NeedsAttention. KeepAwake holds only while something moves.
        activity = activity with
        {
            KeepAwake = activity.ActiveSending + activity.ActiveReceiving > 0,
            State = activity.ActiveSending + activity.ActiveReceiving > 0 ? ActivityState.Transferring
                : activity.NeedsAttention + offers + pairings > 0 ? ActivityState.NeedsAttention
                : activity.Queued > 0 ? ActivityState.WaitingForDevice
                : ActivityState.Idle,
        };
        OnActivity(activity);
    }
}
