/*
 * Handles the pairing side of the service: decisions on incoming offers, pairing windows,
 * invitations, pairing codes, incoming and outgoing pairing flows, and identity resets. Most
 * public methods call EnsureReady, record a FakePairing in _pairings under Gate, and then schedule
 * timed steps through Run and Delay that move it through states and raise pairing events. Shared
 * fields are read and written under the Gate lock, while events are raised outside it.
 * FinishPairing is where every flow ends: once it marks a pairing Ended, Update, StartVerify and
 * the pending timers skip further work on it, and Pairing no longer returns it.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrivaTia.Client;

/// <summary>
/// A stand-in for the core, used by the UI workflow tests and for developing the screens
/// without a second PC. Unknown behaviour is switched on through <c>FakeOptions</c>.
/// </summary>
public sealed partial class FakeBeamService : BeamServiceBase
{
    /// <summary>
    /// Decides whether an offer from a trusted device is taken without asking. The tuple holds the
    /// verdict, the reason to ask when it is not, and the folder for files. The checks run in a
    /// fixed order, so the first one that fails names the reason.
    /// </summary>
    private (bool Auto, AskReason? Reason, string? Destination) DecideOffer(TrustedDevice device, bool text, long bytes)
    {
        lock (Gate)
        {
            BeamSettings s = _settings;
            // A per-device Ask wins over every setting, including the auto-accept flags.
            if (device.ReceivePolicy == ReceivePolicy.Ask) return (false, AskReason.DevicePolicy, null);
            // A device set to Auto skips this test; otherwise, with AskBeforeReceiving on, text
            // needs AutoAcceptText and files need AutoAcceptTrusted.
            if (device.ReceivePolicy != ReceivePolicy.Auto && s.AskBeforeReceiving
                && !(text ? s.AutoAcceptText : s.AutoAcceptTrusted)) return (false, AskReason.Policy, null);
            // Text returns before the folder, size and budget checks, so it never counts against
            // the daily budget.
            if (text) return (true, null, null);
            // The device's own folder takes precedence over the global download folder.
            string? folder = device.ReceiveDir ?? s.DownloadDir;
            if (folder == null) return (false, AskReason.NoFolder, null);
            // Per-offer cap: with a limit of 100 bytes, an offer of 101 asks and an offer of
            // exactly 100 passes.
            if (s.AutoAcceptMaxBytes is { } one && bytes > one) return (false, AskReason.OverSizeLimit, null);
            // Entries older than 24 hours are dropped before summing, so the budget is a rolling
            // window, not a calendar day.
            _autoAccepted.RemoveAll(a => DateTime.UtcNow - a.At > TimeSpan.FromHours(24));
            // Example: with a budget of 1000, 700 already accepted in the window and an offer of
            // 400, 1100 > 1000, so it asks; an offer of 300 reaches exactly 1000 and is accepted.
            if (s.AutoAcceptBudgetBytes is { } total && _autoAccepted.Sum(a => a.Bytes) + bytes > total)
                return (false, AskReason.OverBudget, null);
            // Only files accepted here are recorded; offers passed to the user add nothing to the
            // budget.
            _autoAccepted.Add((DateTime.UtcNow, bytes));
            return (true, null, folder);
        }
    }

    public override Task SetDeviceAddressesAsync(string deviceId, IReadOnlyList<string> addresses,
                                                 CancellationToken ct = default)
    {
        EnsureReady();
        // The whole list is checked before anything is stored; an empty list passes and clears the
        // addresses.
        if (addresses.Any(a => !LooksLikeAddress(a))) throw Invalid("not an address with a port");
        // Only the first eight addresses are kept; any further ones are dropped silently.
        ReplaceDevice(Device(deviceId) with { Addresses = addresses.Take(8).ToArray() });
        return Task.CompletedTask;
    }

    private static bool LooksLikeAddress(string a) => IPEndPoint.TryParse(a, out var ep) && ep.Port > 0;

    public override Task<IReadOnlyList<NearbyDevice>> ListNearbyAsync(CancellationToken ct = default)
    {
        EnsureReady();
        return Task.FromResult<IReadOnlyList<NearbyDevice>>(NearbyNow());
    }

    public override Task<int> OpenPairingAsync(int? seconds = null, CancellationToken ct = default)
    {
        EnsureReady();
        return Task.FromResult(OpenWindow(seconds, EntryPath.Lan));
    }

    /// <summary>
    /// Opens or reopens the pairing window and returns the duration actually used. Each call bumps
    /// _pairingWindowVersion; the timers started here remember that version and do nothing once it
    /// has moved.
    /// </summary>
    private int OpenWindow(int? seconds, EntryPath entry)
    {
        // Null means 60 seconds, and requests are clamped to 10–600, so 5 becomes 10 and 3600
        // becomes 600.
        int secs = Math.Clamp(seconds ?? 60, 10, 600);
        int version;
        lock (Gate)
        {
            _pairingOpenUntil = DateTime.UtcNow + Scaled(TimeSpan.FromSeconds(secs));
            version = ++_pairingWindowVersion;
        }
        // Status is raised after the lock is released, with the new deadline already stored.
        OnStatus(CurrentStatus());
        // When IncomingPairingAfter is set, a peer request arrives after that delay, but only if
        // this window is still the current one.
        if (_o.IncomingPairingAfter is { } after)
            Run(async () => {
                await Delay(after.TotalMilliseconds, default);
                lock (Gate) { if (_pairingWindowVersion != version) return; }
                IncomingPairingRequest(entry);
            });
        Run(async () => {
            await Delay(secs * 1000.0, default);
            // A changed duration must not be undone by the old timer's auto-close; every
            // own close/reopen cancels it.
            lock (Gate) { if (_pairingWindowVersion != version) return; _pairingOpenUntil = null; }
            OnStatus(CurrentStatus());
        });
        return secs;
    }

    public override Task ClosePairingAsync(CancellationToken ct = default)
    {
        EnsureReady();
        lock (Gate)
        {
            _pairingOpenUntil = null;
            // Bumping the version stops both pending timers of the current window, the incoming
            // request and the auto-close.
            _pairingWindowVersion++;
        }
        OnStatus(CurrentStatus());
        return Task.CompletedTask;
    }

    public override Task<Invitation> CreateInvitationAsync(int? seconds = null, IReadOnlyList<string>? addresses = null,
                                                           CancellationToken ct = default)
    {
        EnsureReady();
        // Addresses are checked before the window opens, so a bad list leaves the window state
        // unchanged.
        if (addresses != null && addresses.Any(a => !LooksLikeAddress(a)))
            throw Invalid("not an address with a port");
        // OpenWindow clamps to 600, so even the 3600 default yields 600; the clamped value sets
        // both the expiry and the returned Seconds.
        int secs = OpenWindow(seconds ?? 3600, EntryPath.Invitation);
        BeamStatus status = CurrentStatus();
        // Caller addresses replace the listen addresses only when the list is non-empty; an empty
        // list falls back.
        IReadOnlyList<string> listed = addresses != null && addresses.Count > 0 ? addresses : status.ListenAddresses;
        // Short keys: k is the device id, n the name, a the addresses, e the expiry as
        // BeamTime.Now() plus the seconds.
        string json = JsonSerializer.Serialize(new {
            k = status.DeviceId, n = status.DeviceName, a = listed, e = BeamTime.Now() + secs,
        });
        // Base64url without padding, so the body holds only letters, digits, '-' and '_', and the
        // dots stay unambiguous separators.
        string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The check part is the first 4 bytes of SHA-256 over the JSON as 8 lowercase hex
        // characters; the text is "beam1." + body + "." + check.
        string check = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json))[..4]);
        return Task.FromResult(new Invitation { Text = "beam1." + body + "." + check, Seconds = secs });
    }

    private void RequireService()
    {
        lock (Gate)
        {
            // Both the switch and a URL are required; code creation and PairWithCodeAsync call
            // this before using the service.
            if (!_settings.PairingServiceEnabled || _settings.PairingServiceUrl == null)
                throw new BeamException("pairing_service_off",
                    "the pairing service is switched off or has no address");
        }
    }

    /// <summary>
    /// Builds six digits and three groups of three letters from a fixed 17-letter alphabet, for
    /// example "042917-ACD-EFH-JKL"; D6 keeps leading zeros.
    /// </summary>
    private static string NewPairingCode()
    {
        // Each letter is drawn separately from RandomNumberGenerator.
        string Group() => new(Enumerable.Range(0, 3).Select(_ =>
            "ACDEFHJKLMPQTUVXY"[RandomNumberGenerator.GetInt32("ACDEFHJKLMPQTUVXY".Length)]).ToArray());
        string digits = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        string tail = Group() + "-" + Group() + "-" + Group();
        return $"{digits}-{tail}";
    }

    public override async Task<PairingCode> CreatePairingCodeAsync(CancellationToken ct = default)
    {
        EnsureReady();
        RequireService();
        FakePairing? previous;
        lock (Gate) previous = _codePairing;
        // Only one code pairing lives at a time: a previous one ends as cancelled before the new
        // one is registered.
        if (previous is not null)
            FinishPairing(previous, new BeamError("cancelled", "a new code replaced this one"));

        var p = new FakePairing { Id = NewHexId(), Role = PairingRole.Inviter, Entry = EntryPath.Code,
                                  Peer = new TrustedDevice() };
        // Registered both in _pairings and in the _codePairing slot that cancel, lookup and expiry
        // consult.
        lock (Gate) { _pairings[p.Id] = p; _codePairing = p; }
        Update(p, PairingState.Connecting);

        Run(async () => {
            await Delay(700, default);
            string code = NewPairingCode();
            // If the pairing ended during the 700 ms wait, no code is issued; otherwise the scaled
            // 60-second deadline is stored for GetPairingCodeAsync.
            lock (Gate) { if (p.Ended) return; _codeUntil = DateTime.UtcNow + Scaled(TimeSpan.FromSeconds(60)); }
            // The link drops the dashes: "042917-ACD-EFH-JKL" becomes
            // "brivatia:pair#042917ACDEFHJKL".
            OnPairingCode(new PairingCode {
                PairingId = p.Id, Code = code, CodeDisplay = code,
                Link = "brivatia:pair#" + code.Replace("-", ""), Seconds = 60,
            });
            // A simulated peer arrives only when its delay is shorter than the code's 60-second
            // life; otherwise the code runs out.
            if (_o.IncomingPairingAfter is { } after && after < TimeSpan.FromSeconds(60))
            {
                await Delay(after.TotalMilliseconds, default);
                // The slot is cleared first, so a later cancel or new code no longer touches this
                // pairing, which continues under the same id.
                lock (Gate) { if (p.Ended || _codePairing != p) return; _codePairing = null; }
                IncomingPairingRequest(EntryPath.Code, existing: p);
                return;
            }
            await Delay(60_000, default);
            // A cancelled or replaced code has already left the slot, so its expiry does nothing.
            lock (Gate) { if (p.Ended || _codePairing != p) return; _codePairing = null; }
            FinishPairing(p, new BeamError("code_expired", "nobody entered the code within 60 seconds"));
        });
        // The caller waits for the code event, bounded by a scaled 30 seconds plus a fixed
        // 5-second margin.
        return await WaitForCodeAsync(p.Id, Scaled(TimeSpan.FromSeconds(30)) + TimeSpan.FromSeconds(5), ct);
    }

    public override Task CancelPairingCodeAsync(CancellationToken ct = default)
    {
        EnsureReady();
        // The slot is read and cleared in one lock, so only one caller finishes this pairing.
        FakePairing? p; lock (Gate) { p = _codePairing; _codePairing = null; }
        if (p is null) throw NotFound("no pairing code is active");
        FinishPairing(p, new BeamError("cancelled", "the code was withdrawn"));
        return Task.CompletedTask;
    }

    public override Task<PairingCode?> GetPairingCodeAsync(CancellationToken ct = default)
    {
        EnsureReady();
        lock (Gate)
        {
            // Returns null when no code pairing is active or the last delivered code belongs to
            // another pairing.
            if (_codePairing is null || ActivePairingCode is not { } stored
                || stored.PairingId != _codePairing.Id)
                return Task.FromResult<PairingCode?>(null);
            // Derived from the deadline at call time; the stored Seconds is only the
            // delivery value and must not be re-read here.
            int left = (int)Math.Ceiling((_codeUntil - DateTime.UtcNow).TotalSeconds
                                         / Math.Max(_o.TimeScale, 0.000001));
            // Example: with TimeScale 0.1 and 3.05 real seconds left, 30.5 rounds up to 31; past
            // the deadline the value goes negative and is clamped to 0. The tiny floor on
            // TimeScale avoids dividing by zero.
            return Task.FromResult<PairingCode?>(stored with {
                Seconds = Math.Max(0, left), EndsAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, left)),
            });
        }
    }

    /// <summary>
    /// Raises a peer's request to pair with this device, which acts as inviter. With existing
    /// given, that pairing is reused so the id the UI already holds carries on.
    /// </summary>
    private void IncomingPairingRequest(EntryPath entry, FakePairing? existing = null)
    {
        int window;
        string peerId = NewDeviceId();
        // LAN entry uses one peer name and every other entry the other; Os follows from the name.
        string peerName = entry == EntryPath.Lan ? "Living Room PC" : "Mac mini";
        var peer = new TrustedDevice { DeviceId = peerId, PeerName = peerName,
                                       Os = peerName.Contains("Mac") ? "macos" : "windows",
                                       Fingerprint = FingerprintOf(peerId),
                                       Addresses = ["192.168.1.51:47470"] };
        FakePairing p = existing ?? new FakePairing { Id = NewHexId(), Role = PairingRole.Inviter,
                                                      Entry = entry, Peer = peer };
        lock (Gate)
        {
            // Consumed here, at request time — not before the (possibly delayed) open.
            p.RepairOf ??= _repairNext;
            // _repairNext is one-shot: it is cleared even when the pairing already had a RepairOf.
            _repairNext = null;
            p.Peer = peer;
            p.State = PairingState.AwaitingPairingApproval;
        }
        // The approval window is read under the lock for the timer below.
        lock (Gate) { _pairings[p.Id] = p; window = _settings.ApprovalWindowSecs; }
        // Code entry reports no remote address and no path.
        string? addr = entry == EntryPath.Code ? null : "192.168.1.51:51234";
        PathKind? path = entry == EntryPath.Code ? null : PathKind.Lan;
        // Events go out in the order peer, update, request.
        OnPairingPeer(new PairingPeer { PairingId = p.Id, Role = PairingRole.Inviter, Entry = entry,
                                        DeviceId = peerId, Fingerprint = p.Peer.Fingerprint,
                                        PeerName = p.Peer.PeerName, PeerOs = p.Peer.Os,
                                        RemoteAddress = addr, Path = path, Guest = p.Guest });
        OnPairingUpdated(new PairingUpdate { PairingId = p.Id, State = p.State,
                                             Role = p.Role, Entry = entry });
        OnPairingRequest(new PairingRequest {
            PairingId = p.Id, DeviceId = peerId, Fingerprint = p.Peer.Fingerprint,
            PeerName = p.Peer.PeerName, PeerOs = p.Peer.Os, Entry = entry,
            ApprovalWindowSecs = window, RemoteAddress = addr, Path = path, Guest = p.Guest,
        });
        Recompute();
        Run(async () => {
            await Delay(window * 1000.0, default);
            // Approved is set by ApprovePairingAsync for both answers, so any answer within the
            // window stops this rejection.
            bool expired; lock (Gate) { expired = !p.Approved && !p.Ended; }
            if (expired) FinishPairing(p, new BeamError("pairing_rejected",
                                        "the pairing request was not answered in time"));
        });
    }

    public override Task<string> PairWithInvitationAsync(string invitation, CancellationToken ct = default)
    {
        EnsureReady();
        // Whitespace anywhere is removed, so wrapped or spaced pasted text still parses.
        string text = new(invitation.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Exactly three dot-separated parts are required: prefix, body and check.
        if (!text.StartsWith("beam1.", StringComparison.Ordinal) || text.Split('.').Length != 3)
            throw Invalid("this is not an BrivaTia invitation");
        string peerName = "Mac mini";
        try
        {
            string b64 = text.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Restores padding: a length of 10 gets two '=' to reach 12, and a multiple of 4 is
            // left as is.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            // An invitation whose k equals this device's id is rejected.
            if (doc.RootElement.GetProperty("k").GetString() == Status?.DeviceId)
                throw Invalid("this is this device's own invitation");
            // e is optional; without it no expiry check runs.
            if (doc.RootElement.TryGetProperty("e", out var exp) && exp.GetInt64() < BeamTime.Now())
                throw Invalid("the invitation has expired");
            // A null name keeps "Mac mini".
            peerName = doc.RootElement.GetProperty("n").GetString() ?? peerName;
        }
        catch (BeamException) { throw; }
        catch (Exception) { throw Invalid("the invitation is damaged (it was not copied completely)"); }
        // The script comes from the first letter of the peer name.
        return Task.FromResult(StartJoin(EntryPath.Invitation, peerName, "macos", ScriptOf(peerName)));
    }

    public override Task<string> PairWithNearbyAsync(string shortId, CancellationToken ct = default)
    {
        EnsureReady();
        // Looks the short id up in the current nearby list, not in a cached one.
        var peer = NearbyNow().FirstOrDefault(x => x.ShortId == shortId)
                   ?? throw NotFound("this device is no longer nearby");
        return Task.FromResult(StartJoin(EntryPath.Lan, peer.Name,
                peer.Name.Contains("Mac") ? "macos" : "windows", ""));
    }

    public override Task<string> PairWithAddressAsync(IReadOnlyList<string> addresses,
                                                      CancellationToken ct = default)
    {
        EnsureReady();
        if (addresses.Count == 0) throw Invalid("no address given");
        if (addresses.Any(a => !LooksLikeAddress(a))) throw Invalid("not an address with a port");
        return Task.FromResult(StartJoin(EntryPath.Lan, "Desktop PC", "windows", ""));
    }

    public override Task<string> PairWithCodeAsync(string code, CancellationToken ct = default)
    {
        EnsureReady();
        string compact = code.Trim();
        if (compact.StartsWith("brivatia:pair#", StringComparison.OrdinalIgnoreCase))
            compact = compact["brivatia:pair#".Length..];
        // Only ASCII letters and digits are kept and uppercased, so "042917-acd-efh-jkl" and
        // "042917 ACD EFH JKL" are the same code.
        string alnum = new string(compact.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        // Six digits plus nine letters make 15 characters; only the digits are checked, not the
        // letters' alphabet.
        if (alnum.Length != 3 + 12 || !alnum[..6].All(char.IsAsciiDigit))
            throw new BeamException("invalid_code", "this is not a pairing code");
        // The format is checked before the service, so malformed input reports invalid_code even
        // with the service off.
        RequireService();
        // The last three letters select a script letter; StartJoin acts on N and R.
        string script = alnum[^3..] switch { "RRR" => "R", "NNN" => "N", "EXP" => "E", "WRG" => "W", _ => "" };
        return Task.FromResult(StartJoin(EntryPath.Code, "Mac mini", "macos", script));
    }

    // First letter decides: N new, R repair; anything else is a regular join.
    private static string ScriptOf(string text) => text.Length > 0 && text[0] is 'N' or 'R' ? text[..1] : "";

    /// <summary>
    /// Starts an outgoing join as Joiner and returns its id at once; the steps run in the
    /// background.
    /// </summary>
    private string StartJoin(EntryPath entry, string peerName, string peerOs, string script)
    {
        string peerId = NewDeviceId();
        var p = new FakePairing
        {
            Id = NewHexId(), Role = PairingRole.Joiner, Entry = entry, Script = script,
            Peer = new TrustedDevice { DeviceId = peerId, PeerName = peerName, Os = peerOs,
                                       Fingerprint = FingerprintOf(peerId),
                                       Addresses = ["192.168.1.51:47470"] },
        };
        lock (Gate) _pairings[p.Id] = p;
        Run(async () => {
            // N and R (or "repair") set RepairOf before any state change.
            if (p.Script == "N") p.RepairOf = "0042eeb382908ef53707d58d9f949a3af7c84174";
            else if (p.Script is "R" or "repair") p.RepairOf = "legacy-test-repair";
            await Delay(200, default);
            Update(p, PairingState.AwaitingPairingApproval);
            // A join cancelled during the 200 ms wait stops here.
            bool ended; lock (Gate) ended = p.Ended;
            if (ended) return;
            await Delay(700, default);
            StartVerify(p);
            // A repair runs a second verification 400 ms later with a fresh code that replaces the
            // first.
            if (p.RepairOf is not null) { await Delay(400, default); StartVerify(p); }
        });
        return p.Id;
    }

    private void Update(FakePairing p, PairingState state)
    {
        // After the pairing ends, nothing is changed and no event is raised, so no update follows
        // the finish.
        lock (Gate) { if (p.Ended) return; p.State = state; }
        OnPairingUpdated(new PairingUpdate { PairingId = p.Id, State = state,
                                             Role = p.Role, Entry = p.Entry });
        Recompute();
    }

    private void StartVerify(FakePairing p)
    {
        // Example: 7 becomes "000007", shown as "000 007".
        string code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (Gate) { if (p.Ended) return; p.Code = code; }
        Update(p, PairingState.VerifyingDeviceIdentity);
        OnPairingVerify(new PairingVerification {
            PairingId = p.Id, DeviceId = p.Peer.DeviceId, Fingerprint = p.Peer.Fingerprint,
            PeerName = p.Peer.PeerName, PeerOs = p.Peer.Os, Code = code,
            CodeDisplay = code[..3] + " " + code[3..], ConfirmWindowSecs = 120, Guest = p.Guest,
        });
        Recompute();
    }

    private FakePairing Pairing(string pairingId)
    {
        // Ended pairings stay in the dictionary but are reported as not found.
        lock (Gate)
            return _pairings.TryGetValue(pairingId, out var p) && !p.Ended
                ? p : throw NotFound("no such pairing");
    }

    public override Task ApprovePairingAsync(string pairingId, bool approve, CancellationToken ct = default)
    {
        EnsureReady();
        var p = Pairing(pairingId);
        // Only inviter pairings, and each only once.
        if (p.Role != PairingRole.Inviter || p.Approved) throw Invalid("this pairing does not wait for approval");
        // Set on a decline too, so the approval timer does not reject it again.
        lock (Gate) p.Approved = true;
        if (!approve) { FinishPairing(p, new BeamError("pairing_rejected", "you declined the pairing")); return Task.CompletedTask; }
        // Approval leads to verification after 700 ms.
        Run(async () => { await Delay(700, default); StartVerify(p); });
        return Task.CompletedTask;
    }

    public override Task ConfirmPairingAsync(string pairingId, bool matches, CancellationToken ct = default)
    {
        EnsureReady();
        var p = Pairing(pairingId);
        // Accepted only while verifying, and once per pairing.
        if (p.State != PairingState.VerifyingDeviceIdentity || p.ConfirmedHere)
            throw Invalid("this pairing does not wait for confirmation");
        lock (Gate) p.ConfirmedHere = true;
        Recompute();
        if (!matches) { FinishPairing(p, new BeamError("pairing_rejected", "the codes did not match")); return Task.CompletedTask; }
        Run(async () => {
            await Delay(1800, default);
            // Guest pairings go to FinishGuestPairing and create no device record.
            if (p.Guest) { FinishGuestPairing(p); return; }
            TrustedDevice device = p.Peer with { PairedAt = BeamTime.Now(), LastConnectedAt = BeamTime.Now(),
                                                 LastStatus = LastStatus.Connected };
            // If the pairing ended during the 1800 ms wait, no peer or device is recorded and no
            // event is raised.
            lock (Gate) { if (p.Ended) return; _peers[device.DeviceId] = new FakePeer(device.PeerName, device.Os, true,
                                                                PathKind.Lan, 40_000_000); }
            string? replaced = null;
            if (p.RepairOf is { } old)
            {
                TrustedDevice? oldDevice; lock (Gate) oldDevice = _devices.FirstOrDefault(d => d.DeviceId == old);
                if (oldDevice is not null)
                {
                    // Name, approval rule and addresses carry over; the addresses merge new first,
                    // distinct, at most 8: new [A] and old [B, A] give [A, B].
                    device = device with { LocalName = oldDevice.LocalName,
                                           RequireApproval = oldDevice.RequireApproval,
                                           Addresses = [.. device.Addresses.Concat(oldDevice.Addresses).Distinct()
                                                        .Take(8)] };
                    // The old device is removed, and its id is reported as ReplacedDeviceId.
                    lock (Gate) _devices.Remove(oldDevice);
                    replaced = old;
                    // Transfers move to the new identity: old items are re-targeted and
                    // repeated as progress events.
                    foreach (var t in Transfers.Where(t => t.DeviceId == old && !t.IsFinal))
                        Report(t with { DeviceId = device.DeviceId, DeviceName = device.DisplayName });
                }
            }
            // The device is stored and the nearby list refreshed before the finish event.
            ReplaceDevice(device);
            OnNearby(NearbyNow());
            FinishPairing(p, error: null, device, replaced);
        });
        return Task.CompletedTask;
    }

    private void FinishPairing(FakePairing p, BeamError? error, TrustedDevice? device = null,
                               string? replaced = null)
    {
        // Check and set under one lock make the first call win; later calls raise nothing.
        lock (Gate) { if (p.Ended) return; p.Ended = true; p.State = error is null ? PairingState.Completed : PairingState.Failed; }
        OnPairingUpdated(new PairingUpdate { PairingId = p.Id, State = p.State,
                                             Role = p.Role, Entry = p.Entry });
        OnPairingFinished(new PairingResult { PairingId = p.Id, Ok = error is null, Device = device,
                                              Error = error, ReplacedDeviceId = replaced });
        Recompute();
    }

    private void NewIdentity(bool keepDevices)
    {
        lock (Gate)
        {
            string deviceId = NewDeviceId();
            string fingerprint = FingerprintOf(deviceId);
            // A new device id, with the fingerprint and short id derived from it.
            _status = _status with { DeviceId = deviceId, Fingerprint = fingerprint, ShortId = ShortIdOf(fingerprint) };
            // With keepDevices, the devices stay but lose their connection status, path and
            // reachability.
            if (keepDevices)
                for (int i = 0; i < _devices.Count; i++)
                    _devices[i] = _devices[i] with { LastStatus = null, LastConnectedAt = null,
                                                     Path = null, CanConnectNow = false };
            else
            {
                // Without keepDevices, devices and job paths are cleared.
                _devices.Clear();
                _jobPaths.Clear();
            }
        }
        // Unfinished transfers are kept only with keepDevices; finished ones are dropped either
        // way.
        SetTransfers(keepDevices ? Transfers.Where(t => !t.IsFinal)
                                 : []);
    }

    public override async Task StartWithNewIdentityAsync(bool keepDevices, CancellationToken ct = default)
    {
        // Allowed only from Failed with the key_missing error.
        if (State != CoreState.Failed || CoreError?.Code != "key_missing")
            throw Invalid("a new identity is made only after key_missing");
        // Clears _failWith and stores keepDevices in _newIdentity before StartAsync.
        _failWith = null;
        _newIdentity = keepDevices;
        await StartAsync(ct);
    }

    // In one call, without a separate startup login and without a CoreError discrimination.
    public override async Task<IdentityResetResult> ResetIdentityAsync(bool keepDevices,
                                                                       CancellationToken ct = default)
    {
        EnsureReady();
        // The old id is read before the identity is replaced.
        string old = Status!.DeviceId;
        lock (Gate)
        {
            // Every token source in _running is cancelled under the lock; the entries are not
            // removed here.
            foreach (var cts in _running.Values)
                cts.Cancel();
        }
        NewIdentity(keepDevices);
        // Status is taken after NewIdentity, so it carries the new id.
        BeamStatus status = CurrentStatus();
        SetState(CoreState.Restarting);
        // A 600 ms restart pause, cancellable through ct.
        await Delay(600, ct);
        OnStatus(status);
        OnDevices(DevicesSnapshot());
        OnQueue(BuildJobs());
        Recompute();
        IdentityReset = false;
        SetState(CoreState.Ready);
        // RestartRequired is true in every result.
        return new IdentityResetResult {
            OldDeviceId = old, DeviceId = status.DeviceId, Fingerprint = status.Fingerprint,
            KeyStore = status.KeyStore, KeptDevices = keepDevices, RestartRequired = true,
        };
    }

    public override Task CancelPairingAsync(string pairingId, CancellationToken ct = default)
    {
        EnsureReady();
        var p = Pairing(pairingId);
        // The slot is cleared only for the active code pairing, so GetPairingCodeAsync then
        // returns null and the next CreatePairingCodeAsync does not cancel it again.
        lock (Gate) { if (ReferenceEquals(_codePairing, p)) _codePairing = null; }
        FinishPairing(p, new BeamError("cancelled", "cancelled"));
        return Task.CompletedTask;
    }
}
