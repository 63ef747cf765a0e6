namespace BrivaTia.Client;

using System.Security.Cryptography;
using System.Text;

/// <summary>An in-memory beam: the whole contract, none of the hardware.</summary>
/// <remarks>
/// Deterministic enough to reason about in a test: a peer that is switched on finds
/// the code you typed, a transfer of n files moves them in order and ends complete,
/// a switched-off device idles for "wake" seconds and then fails with
/// peer_asleep. Timing comes from options so a test can shrink a minute to
/// milliseconds — but each test still owns its clock, so no test shrinks another's.
/// </remarks>
public sealed partial class FakeBeamService : BeamServiceBase
{
    // ---- queue -------------------------------------------------------------

    public override Task<IReadOnlyList<QueueJob>> ListQueueAsync(CancellationToken ct = default)
    {
        EnsureReady();
        var jobs = BuildJobs();
        OnQueue(jobs);
        return Task.FromResult(jobs);
    }

    public override Task NetworkChangedAsync(string? reason = null, CancellationToken ct = default)
    {
        EnsureReady();
        CheckWaiting(null);
        return Task.CompletedTask;
    }

    // Transfers waiting for a device (one device, or any when null) are tried again.
    private void CheckWaiting(string? deviceId)
    {
        foreach (var t in Transfers.Where(t => t.State == TransferState.WaitingForDevice && (deviceId == null || t.DeviceId == deviceId)))
        {
            var w = t with { State = TransferState.CheckingAvailability, Attempts = t.Attempts + 1, NextAttemptAt = null };
            Report(w);
            Attempt(w, 0);
        }
    }

    // ---- transfers ---------------------------------------------------------

    /// <summary>Wake, connect, announce: the two orderings the fake knows.</summary>
    private void Attempt(TransferInfo t, long from)
    {
        var deviceId = t.DeviceId;
        string[] names;
        // A send with no names on record moves zero items and goes straight to verifying and
        // completing.
        lock (Gate) { names = _sendNames.TryGetValue(t.TransferId, out var n) ? n : Array.Empty<string>(); }
        // The source is registered under this transfer id before the work starts, so a pause or
        // cancel that arrives at once still finds it.
        var cts = Track(t.TransferId);
        Run(() => RunAttempt(t, deviceId, names, from, cts));
    }

    private TransferInfo Transfer(string transferId) =>
        Transfers.FirstOrDefault(x => x.TransferId == transferId) ?? throw NotFound("no such transfer");

    public override Task PauseTransferAsync(string transferId, CancellationToken ct = default)
    {
        EnsureReady();
        var t = Transfer(transferId);
        // Everything has arrived; only the check is left, so there is nothing to pause.
        if (t.State == TransferState.VerifyingIntegrity) return Task.CompletedTask;
        // Only live sends can be paused. Receives are paused by the peer, through
        // SimulatePeerPause.
        if (t.IsFinal || t.State is TransferState.Paused or TransferState.NeedsAttention || t.Direction != TransferDirection.Send)
            throw Invalid("this transfer cannot be paused");
        lock (Gate)
        {
            // The source goes into _pausedAttempts before Cancel, so the attempt's catch block
            // already sees it as paused. The reverse order would let the attempt record the
            // transfer as cancelled.
            if (_running.Remove(transferId, out var cts)) { _pausedAttempts.Add(cts); cts.Cancel(); }
        }
        // The transfer is read again here because the attempt may have reported progress since the
        // first lookup.
        Report(Transfer(transferId) with { State = TransferState.Paused, By = Actor.Local, SpeedBps = 0, EtaSecs = null, CurrentPath = null });
        Recompute();
        return Task.CompletedTask;
    }

    public override Task ResumeTransferAsync(string transferId, CancellationToken ct = default)
    {
        EnsureReady();
        var t = Transfer(transferId);
        if (t.State != TransferState.Paused) throw Invalid("this transfer is not paused");
        // Resume counts as a new attempt and continues from the bytes already done.
        t = t with { State = TransferState.Connecting, Attempts = t.Attempts + 1 };
        Report(t);
        Attempt(t, t.BytesDone);
        return Task.CompletedTask;
    }

    public override Task RetryTransferAsync(string transferId, CancellationToken ct = default)
    {
        EnsureReady();
        var t = Transfer(transferId);
        // Retrying a paused transfer means resuming it, so the bytes already done are kept.
        if (t.State == TransferState.Paused) return ResumeTransferAsync(transferId, ct);
        // Retrying a transfer that is still in flight would start a second attempt on the same id,
        // so it is refused as busy.
        if (t.State is TransferState.WaitingForDevice or TransferState.CheckingAvailability or TransferState.Connecting
            or TransferState.AwaitingAcceptance or TransferState.Transferring or TransferState.VerifyingIntegrity)
            throw new BeamException("busy", "this transfer is being attempted right now");
        // An expired offer cannot be retried. Failed sends with any other error can be.
        if (t.State is TransferState.Completed or TransferState.Cancelled || t.Direction != TransferDirection.Send || t.Error?.Code == "expired")
            throw Invalid("this transfer cannot be tried again");
        // Unlike resume, retry clears the error and starts again from zero bytes.
        t = t with { State = TransferState.Connecting, Attempts = t.Attempts + 1, Error = null, BytesDone = 0 };
        Report(t);
        Recompute();
        Attempt(t, 0);
        return Task.CompletedTask;
    }

    /// <summary>How many files the paths hold, folders and all, and their size.</summary>
    /// <remarks>
    /// What was handed is what is sent — a folder inside it goes with everything it
    /// holds, so nobody counts names first. A path that does not exist cannot be
    /// measured; it stays an estimate.
    /// </remarks>
    private static (int Files, long Bytes) Measure(IReadOnlyList<string> paths)
    {
        // Each path adds to the running totals. A path that cannot be read adds an estimate
        // instead of being skipped.
        int files = 0;
        long bytes = 0;
        foreach (var path in paths)
        {
            try
            {
                // A plain file counts as one and adds its length.
                if (File.Exists(path)) { files++; bytes += new FileInfo(path).Length; continue; }
                if (Directory.Exists(path))
                {
                    // Bounded: a host that enumerates forever is no answer at all.
                    foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).Take(20000))
                    { files++; bytes += f.Length; }
                    continue;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // The estimate for a path that cannot be measured is three files and between 2 and 179
            // MiB (the upper bound of GetInt32 is exclusive). For example, a draw of 5 gives 5 ×
            // 1048576 = 5242880 bytes.
            files += 3;
            bytes += RandomNumberGenerator.GetInt32(2, 180) * 1048576L;
        }
        return (files, bytes);
    }

    /// <summary>The token source that lets this attempt be stopped.</summary>
    private CancellationTokenSource Track(string transferId)
    {
        // Linking to _life means a service shutdown stops every attempt at once.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        // A newer attempt for the same id replaces the old source in _running. The old one is then
        // no longer reachable by pause or cancel.
        lock (Gate) _running[transferId] = cts;
        return cts;
    }

    /// <summary>End a transfer in a final state and stop its attempt.</summary>
    /// <remarks>A transfer that has already ended stays as it is.</remarks>
    private void EndTransfer(string transferId, TransferState state, BeamError error, Actor? by = null)
    {
        var t = Transfers.FirstOrDefault(x => x.TransferId == transferId);
        // A transfer that has already ended is left alone. A second EndTransfer, for example from
        // a catch block after a cancel, does nothing.
        if (t is null || t.IsFinal) return; // never un-finish a transfer, never revive one either
        lock (Gate)
        {
            // The source is taken out of _running before being cancelled. It was never added to
            // _pausedAttempts, so the attempt's catch block treats the stop as a cancel.
            if (_running.Remove(transferId, out var cts)) cts.Cancel();
            _offersWaiting.Remove(transferId);
        }
        // Clearing AnswerBy and the speed and ETA fields keeps an ended transfer from showing a
        // countdown or live rate.
        Report(t with { State = state, Error = error, SpeedBps = 0, EtaSecs = null, CurrentPath = null, By = by, AnswerBy = null, FinishedAt = BeamTime.Now() });
        Recompute();
    }

    /// <summary>The other side pauses its upload to this device.</summary>
    /// <remarks>
    /// There is no protocol message for a peer's pause: this is the fake's own
    /// lever. Only a receiving transfer that has not ended can be paused this way.
    /// </remarks>
    public bool SimulatePeerPause(string transferId)
    {
        var t = Transfers.FirstOrDefault(x => x.TransferId == transferId && x.Direction == TransferDirection.Receive && !x.IsFinal);
        if (t is null) return false;
        bool resumable;
        lock (Gate)
        {
            if (_running.Remove(transferId, out var cts)) { _pausedAttempts.Add(cts); cts.Cancel(); }
            // If an offer was still waiting, nothing had been accepted yet, so the pause cannot be
            // resumed.
            resumable = !_offersWaiting.Remove(transferId);
        }
        var paused = resumable ? t with
        {
            State = TransferState.Paused, By = Actor.Peer, Resumable = true,
            Error = null, SpeedBps = 0, EtaSecs = null, CurrentPath = null,
        } : t with
        {
            // Still an unanswered offer: nothing was received, so nothing is kept.
            State = TransferState.Paused, By = Actor.Peer, Resumable = false,
            BytesDone = 0, Destination = null, AnswerBy = null, AskReason = null,
            Error = null,
        };
        Report(paused);
        Recompute();
        return true;
    }

    /// <summary>A paired device offers files to this one.</summary>
    /// <remarks>
    /// Without a device, the first paired device that is reachable offers. An offer
    /// the settings accept on their own starts moving at once; any other waits for
    /// an answer.
    /// </remarks>
    public string? SimulateIncomingOffer(string? deviceId = null, IReadOnlyList<string>? names = null, long? totalBytes = null)
    {
        // Outside the Ready state no offer is made and null is returned. The same happens when no
        // matching or reachable device exists.
        if (State != CoreState.Ready) return null;
        TrustedDevice? device;
        lock (Gate)
        {
            device = deviceId == null
                ? _devices.FirstOrDefault(d => _peers.TryGetValue(d.DeviceId, out var peer) && peer.Reachable)
                : _devices.FirstOrDefault(d => d.DeviceId == deviceId);
        }
        if (device is null) return null;
        // When no names are given, three sample names are used, with 18 MiB in total unless a size
        // is given.
        names ??= ["IMG_4127.HEIC", "IMG_4128.HEIC", "Trip notes.pdf"];
        var t = new TransferInfo
        {
            TransferId = NewHexId(),
            Direction = TransferDirection.Receive,
            DeviceId = device.DeviceId,
            DeviceName = device.DisplayName,
            State = TransferState.AwaitingAcceptance,
            EntryCount = names.Count,
            FileCount = names.Count,
            Items = names.Take(20).ToArray(),
            ItemCount = names.Count,
            AnswerBy = BeamTime.Now() + 300,
            TotalBytes = totalBytes ?? 18 * 1048576L,
            Path = PathKind.Lan,
            StartedAt = BeamTime.Now(),
        };
        var (autoAccepted, askReason, destination) = DecideOffer(device, false, t.TotalBytes);
        t = t with { AskReason = askReason };
        var offer = new TransferOffer { Transfer = t, TopLevel = names.Take(5).ToArray(), AutoAccepted = autoAccepted };
        // An auto-accepted offer gets its destination at once and no deadline, and it is never
        // stored as waiting.
        if (offer.AutoAccepted)
        {
            t = t with { Destination = destination, AnswerBy = null };
            offer = offer with { Transfer = t };
        }
        else
        {
            // Only offers that need an answer are stored in _offersWaiting. RespondOfferAsync
            // looks them up there.
            lock (Gate) _offersWaiting[t.TransferId] = offer;
        }
        // The offer is announced before receiving starts, so listeners see it before any progress.
        OnOffer(offer);
        Recompute();
        if (offer.AutoAccepted) StartReceiving(t, names.ToArray());
        return t.TransferId;
    }

    private void StartReceiving(TransferInfo t, string[] names)
    {
        var cts = Track(t.TransferId);
        Run(async () =>
        {
            try { await Move(t, names, 35_000_000L, cts.Token, 0); }
            catch (OperationCanceledException) when (!_life.IsCancellationRequested)
            {
                bool paused;
                lock (Gate) { paused = _pausedAttempts.Remove(cts); }
                if (!paused) EndTransfer(t.TransferId, TransferState.Cancelled, new BeamError("cancelled", "cancelled"));
            }
        });
    }

    public override Task RespondOfferAsync(string transferId, bool accept, string? destination = null, CollisionRule? collisionRule = null, CancellationToken ct = default)
    {
        EnsureReady();
        TransferOffer offer;
        string? fallback;
        lock (Gate)
        {
            // A transfer that exists but has no waiting offer has already been answered. An
            // unknown id is reported as not found.
            if (!_offersWaiting.TryGetValue(transferId, out offer!))
                throw Transfers.Any(t => t.TransferId == transferId) ? Invalid("this offer was already answered") : NotFound("no such transfer");
            var from = Transfers.FirstOrDefault(x => x.TransferId == transferId)?.DeviceId;
            // The destination falls back to the sending device's receive folder, and then to the
            // download folder.
            fallback = _devices.FirstOrDefault(d => d.DeviceId == from)?.ReceiveDir ?? _settings.DownloadDir;
        }
        if (accept && offer.Transfer.Kind == TransferKind.Text)
        {
            DeliverText(Transfers.First(x => x.TransferId == transferId));
        }
        else if (accept)
        {
            var folder = destination ?? fallback;
            if (folder == null) throw Invalid("no destination folder: give one or set a download folder");
            // A relative path is refused before the offer is taken out of _offersWaiting, so the
            // same offer can be answered again.
            if (!Path.IsPathFullyQualified(folder)) throw Invalid("the destination must be an absolute path");
            lock (Gate) _offersWaiting.Remove(transferId);
            var accepted = Transfers.First(x => x.TransferId == transferId) with { Destination = folder, AnswerBy = null, AskReason = null };
            Report(accepted);
            // The collision rule is the one given with the answer, otherwise the current setting.
            lock (Gate) _offerRules[transferId] = collisionRule ?? _settings.CollisionRule;
            Recompute();
            // What moves is TopLevel, and TopLevel holds at most the first five names.
            StartReceiving(accepted, offer.TopLevel.ToArray());
        }
        else
        {
            // Declining is recorded as a failure with the code "declined", not as a cancel.
            EndTransfer(transferId, TransferState.Failed, new BeamError("declined", "you declined the offer"), Actor.Local);
        }
        return Task.CompletedTask;
    }

    public override Task CancelTransferAsync(string transferId, CancellationToken ct = default)
    {
        EnsureReady();
        if (Transfer(transferId).IsFinal) throw Invalid("this transfer has already ended");
        EndTransfer(transferId, TransferState.Cancelled, new BeamError("cancelled", "cancelled"), Actor.Local);
        return Task.CompletedTask;
    }

    public override Task<IReadOnlyList<TransferInfo>> ListTransfersAsync(CancellationToken ct = default)
    {
        EnsureReady();
        return Task.FromResult<IReadOnlyList<TransferInfo>>(Transfers);
    }

    public override Task<int> ClearFinishedTransfersAsync(CancellationToken ct = default)
    {
        EnsureReady();
        var before = Transfers.Count;
        RemoveFinishedTransfers();
        EmitQueue();
        // The return value is the number of transfers removed, for example 7 before and 4 after
        // gives 3.
        return Task.FromResult(before - Transfers.Count);
    }

    // ---- guest session -----------------------------------------------------

    public override async Task<GuestInvitation> CreateGuestInvitationAsync(GuestVia via, int? seconds = null, IReadOnlyList<string>? addresses = null, CancellationToken ct = default)
    {
        EnsureReady();
        switch (via)
        {
            case GuestVia.Code:
            {
                var code = await CreatePairingCodeAsync(ct);
                lock (Gate)
                {
                    // The code becomes a guest pairing only if it is still in _pairings when the
                    // code returns.
                    if (_pairings.TryGetValue(code.PairingId, out var pairing)) pairing.Guest = true;
                }
                return new GuestInvitation { PairingId = code.PairingId };
            }
            case GuestVia.Text or GuestVia.Nearby:
            {
                // An address list is checked only when one is given, and one bad entry rejects the
                // whole call.
                if (addresses != null && addresses.Any(a => !LooksLikeAddress(a))) throw Invalid("not an address with a port");
                // The lifetime is clamped to 10–600 seconds: none gives 60, 5 gives 10, and 900
                // gives 600.
                var lifetime = Math.Clamp(seconds ?? 60, 10, 600);
                var p = new FakePairing
                {
                    Id = NewHexId(),
                    Role = PairingRole.Inviter,
                    Entry = via == GuestVia.Text ? EntryPath.Invitation : EntryPath.Lan,
                    Peer = new TrustedDevice(),
                    Guest = true,
                };
                lock (Gate) _pairings[p.Id] = p;
                if (_o.IncomingPairingAfter is { } after)
                {
                    Run(async () =>
                    {
                        // The delay cannot be cancelled, so the pairing's Ended flag is checked
                        // afterwards to skip one that was already finished.
                        await Delay(after.TotalMilliseconds, CancellationToken.None);
                        if (!p.Ended) IncomingPairingRequest(p.Entry, p);
                    });
                }
                var text = via == GuestVia.Text
                    ? "beamguest1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(NewHexId())).TrimEnd('=')
                    : null;
                return new GuestInvitation { InvitationText = text, Seconds = lifetime };
            }
            default:
                throw Invalid("\"via\" must be code, text or nearby");
        }
    }

    public override async Task<string> JoinGuestAsync(GuestJoin way, CancellationToken ct = default)
    {
        EnsureReady();
        // Exactly one of code, invitation, short id or addresses must be set. Zero or two or more
        // are refused.
        if (new object?[] { way.Code, way.Invitation, way.ShortId, way.Addresses }.Count(x => x != null) != 1)
            throw Invalid("give exactly one way to reach the host");
        // Leading and trailing spaces are ignored when checking the invitation prefix.
        if (way.Invitation is { } invitation && !invitation.Trim().StartsWith("beamguest1.", StringComparison.Ordinal))
            throw Invalid("this is not a guest invitation (a pairing invitation starts with beam1)");
        string pairingId;
        if (way.Code is { } code)
            pairingId = await PairWithCodeAsync(code, ct);
        else
            pairingId = StartJoin(way.ShortId != null ? EntryPath.Lan : way.Invitation != null ? EntryPath.Invitation : EntryPath.Lan, "Anna's Laptop", "windows", "");
        lock (Gate)
        {
            // The pairing is marked as guest only if it still exists by the time this lock is
            // taken.
            if (_pairings.TryGetValue(pairingId, out var pairing)) pairing.Guest = true;
        }
        return pairingId;
    }

    /// <summary>Pairing is done: open the session and announce it.</summary>
    /// <remarks>
    /// The fake never leaves a session pending approval: it starts out
    /// connecting and becomes ready a moment later.
    /// </remarks>
    private void FinishGuestPairing(FakePairing p)
    {
        var now = BeamTime.Now();
        // An inviting peer is the host.
        var session = new GuestSession
        {
            SessionId = NewHexId(),
            Role = p.Role == PairingRole.Inviter ? GuestRole.Host : GuestRole.Guest,
            DeviceId = p.Peer.DeviceId,
            Fingerprint = p.Peer.Fingerprint,
            Name = p.Peer.PeerName,
            Os = p.Peer.Os,
            State = GuestState.Connecting,
            Path = PathKind.Lan,
            CreatedAt = now,
            ExpiresAt = now + 3600,
        };
        lock (Gate)
        {
            // The Ended flag is checked and set under the lock, so a pairing opens at most one
            // session even if it finishes twice.
            if (p.Ended) return;
            p.Ended = true;
            p.State = PairingState.Completed;
            _guestSessions[session.SessionId] = session;
            // The session's device becomes a reachable peer, so sends through the session can wake
            // and reach it.
            _peers[session.DeviceId] = new FakePeer(session.Name, session.Os, true, PathKind.Lan, 40_000_000L);
        }
        // The pairing update goes out first, then pairing_finished with the session, then the
        // guest's own update.
        OnPairingUpdated(new PairingUpdate { PairingId = p.Id, State = PairingState.Completed, Role = p.Role, Entry = p.Entry });
        // guest_session is named inside pairing_finished — the guest's one
        // synchronous opportunity to act.
        OnPairingFinished(new PairingResult { PairingId = p.Id, Ok = true, Device = null, GuestSession = session });
        OnGuestUpdated(session);
        Recompute();
        // The in-channel handshake beside the visible UI: a moment later the
        // session is ready.
        Run(async () =>
        {
            // After 600 ms the session turns ready. If it has already ended by then, UpdateGuest
            // does nothing.
            await Delay(600, CancellationToken.None);
            UpdateGuest(session.SessionId, s => s with { State = GuestState.Ready });
        });
    }

    // A guest's state always travels whole, as the wire carries it.
    private void UpdateGuest(string sessionId, Func<GuestSession, GuestSession> change)
    {
        GuestSession guest;
        lock (Gate)
        {
            if (!_guestSessions.TryGetValue(sessionId, out var current)) return;
            // The stored session is replaced by the changed copy inside the lock, so two updates
            // cannot interleave halfway.
            guest = _guestSessions[sessionId] = change(current);
        }
        OnGuestUpdated(guest);
    }

    // The session a send goes through: it must exist, this side must host it, and it must be idle.
    private GuestSession HostSession(string sessionId)
    {
        lock (Gate)
        {
            if (!_guestSessions.TryGetValue(sessionId, out var s)) throw NotFound("no such guest session");
            if (s.Role != GuestRole.Host) throw Invalid("only the host sends in a guest session");
            // A session that is already transferring refuses another send as busy.
            if (s.State == GuestState.Transferring) throw new BeamException("busy", "one transfer at a time in a session");
            return s;
        }
    }

    public override Task<string> GuestSendFilesAsync(string sessionId, IReadOnlyList<string> paths, bool endWhenDone = true, CancellationToken ct = default)
    {
        EnsureReady();
        var guest = HostSession(sessionId);
        if (paths.Count == 0) throw Invalid("nothing to send");
        // Only the first relative path is named in the error.
        if (paths.FirstOrDefault(p => !Path.IsPathFullyQualified(p)) is { } rel) throw Invalid($"not an absolute path: {rel}");
        // Real files on disk are measured for real: every file, folders and all,
        // named and weighed; only what the paths do not name keeps an estimate.
        var (n, total) = Measure(paths);
        // Names are the last part of each path, one per path handed in, not one per file inside a
        // folder.
        var names = paths.Select(TransferNames.LastPart).ToArray();
        var t = new TransferInfo
        {
            TransferId = NewHexId(),
            Direction = TransferDirection.Send,
            DeviceId = guest.DeviceId,
            DeviceName = guest.Name,
            Guest = true,
            GuestSessionId = sessionId,
            State = TransferState.Connecting,
            EntryCount = paths.Count,
            FileCount = n,
            TotalBytes = total,
            StartedAt = BeamTime.Now(),
            Attempts = 1,
            Items = names.Take(20).ToArray(),
            ItemCount = names.Length,
        };
        return Task.FromResult(StartGuestSend(t, names, endWhenDone));
    }

    public override Task<string> GuestSendTextAsync(string sessionId, string text, TextKind? hint = null, bool fromClipboard = false, bool endWhenDone = true, CancellationToken ct = default)
    {
        EnsureReady();
        var guest = HostSession(sessionId);
        var preview = Read(text);
        // Empty text is refused before the size check.
        if (preview.Characters == 0) throw Invalid("nothing to send");
        if (preview.TooLarge) throw new BeamException("too_large", "the text is longer than 256 KiB");
        var t = new TransferInfo
        {
            TransferId = NewHexId(),
            Direction = TransferDirection.Send,
            DeviceId = guest.DeviceId,
            DeviceName = guest.Name,
            Guest = true,
            GuestSessionId = sessionId,
            Kind = TransferKind.Text,
            Origin = fromClipboard ? TransferOrigin.Clipboard : null,
            State = TransferState.Connecting,
            EntryCount = 1,
            TotalBytes = preview.Bytes,
            StartedAt = BeamTime.Now(),
            Attempts = 1,
        };
        return Task.FromResult(StartGuestSend(t, Array.Empty<string>(), endWhenDone));
    }

    private string StartGuestSend(TransferInfo t, string[] names, bool endWhenDone)
    {
        lock (Gate)
        {
            // The names are stored before Attempt, because Attempt reads them from _sendNames.
            _sendNames[t.TransferId] = names;
            // Remembered before the attempt runs, so an attempt that ends at once
            // still finds them.
            if (endWhenDone) _endWhenDone.Add(t.TransferId);
        }
        RememberNames(t.TransferId, names);
        // The session is marked as transferring before the attempt runs, so a second send through
        // the same session finds it busy.
        UpdateGuest(t.GuestSessionId!, s => s with { State = GuestState.Transferring, CurrentTransferId = t.TransferId });
        Report(t);
        Attempt(t, 0);
        return t.TransferId;
    }

    // A guest send ending gives the state back; one that carries endWhenDone
    // ends the session with end_reason "completed".
    private void GuestTransferEnded(TransferInfo t)
    {
        // Only guest transfers that have ended and still carry a session id change the session.
        if (!t.Guest || !t.IsFinal || t.GuestSessionId is not { } id) return;
        bool end;
        // Removing the id from _endWhenDone at the same time as reading it means the session is
        // ended at most once for a given transfer.
        lock (Gate) end = _endWhenDone.Remove(t.TransferId);
        if (end) EndGuest(id, "completed");
        else UpdateGuest(id, s => s with { State = GuestState.Ready });
    }

    private void EndGuest(string sessionId, string reason, BeamError? error = null)
    {
        // A session that is already gone produces no second guest_ended event.
        lock (Gate) { if (!_guestSessions.Remove(sessionId)) return; }
        OnGuestEnded(new GuestEnd { SessionId = sessionId, Reason = reason, Error = error });
        Recompute();
    }

    public override Task<IReadOnlyList<GuestSession>> ListGuestsAsync(CancellationToken ct = default)
    {
        EnsureReady();
        IReadOnlyList<GuestSession> all;
        lock (Gate) all = _guestSessions.Values.ToArray();
        return Task.FromResult(all);
    }

    public override Task EndGuestSessionAsync(string sessionId, CancellationToken ct = default)
    {
        EnsureReady();
        lock (Gate) { if (!_guestSessions.ContainsKey(sessionId)) throw NotFound("no such guest session"); }
        // What moves through the session goes with it.
        foreach (var t in Transfers.Where(t => t.GuestSessionId == sessionId && !t.IsFinal))
            EndTransfer(t.TransferId, TransferState.Cancelled, new BeamError("cancelled", "the session ended"), Actor.Local);
        EndGuest(sessionId, "ended_here");
        return Task.CompletedTask;
    }

    // guest.* is unscoped — the session is the handle, however the guest got
    // here (a restored controller regains it too).
    public override Task ResumeGuestSessionAsync(string sessionId, CancellationToken ct = default)
    {
        EnsureReady();
        GuestSession guest;
        lock (Gate)
        {
            if (!_guestSessions.TryGetValue(sessionId, out guest!)) throw NotFound("no such guest session");
        }
        // Only an interrupted session can be resumed. Its resume deadline and restored flag are
        // cleared.
        if (guest.State != GuestState.Interrupted) throw Invalid("the session is not interrupted");
        UpdateGuest(sessionId, s => s with { State = GuestState.Ready, ResumeUntil = null, Restored = false });
        return Task.CompletedTask;
    }
}
