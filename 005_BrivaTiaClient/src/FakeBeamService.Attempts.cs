using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BrivaTia.Client;

/// <summary>
/// A make-believe of the protocol core, for the interface tests: pairing, a file transfer
/// with real progress, resume, and a device that cannot be reached.  State is pushed the
/// way the real service pushes events.
/// </summary>
public sealed partial class FakeBeamService : BeamServiceBase
{
    /// <summary>
    /// One attempt at a transfer: reach the device, wait for the answer (or resume from
    /// where it stopped), then move the bytes.
    /// </summary>
    private async Task RunAttempt(TransferInfo t, string deviceId, string[] names, long from,
        CancellationTokenSource cts)
    {
        try
        {
            // A guest is not in the trusted list, so a throwaway device record stands in for it
            // and is never written back.
            var device = t.Guest
                ? new TrustedDevice { DeviceId = deviceId, PeerName = t.DeviceName }
                : Device(deviceId);
            FakePeer peer;
            // An unknown peer defaults to reachable on the LAN at 40,000,000 bytes per second.
            lock (Gate)
                peer = _peers.TryGetValue(deviceId, out var known)
                    ? known
                    : new FakePeer(device.PeerName, device.Os, true, PathKind.Lan, 40_000_000L);
            await Delay(900, cts.Token);
            if (!peer.Reachable)
            {
                await Delay(2500, cts.Token);
                if (!t.Guest)
                    ReplaceDevice(device with { LastStatus = LastStatus.Unreachable, Path = null });
                var error = new BeamError("unreachable", "no address of the device answered");
                bool oneTime;
                lock (Gate) oneTime = _oneTime.Contains(t.TransferId);
                // A one-time transfer has no retry, so it ends at once instead of waiting for the
                // device.
                if (oneTime)
                {
                    EndTransfer(t.TransferId, TransferState.DirectUnavailable, error, null);
                    return;
                }
                // Leaves the running set before reporting, so the waiting transfer is not counted
                // as active when the state is recomputed.
                lock (Gate) _running.Remove(t.TransferId);
                Report(t with
                {
                    State = TransferState.WaitingForDevice, Error = error,
                    NextAttemptAt = BeamTime.Now() + 600, SpeedBps = 0, EtaSecs = null,
                });
                Recompute();
                return;
            }
            // An offset of zero means a fresh start that needs the other side's answer; any other
            // value resumes without asking again.
            if (from == 0)
            {
                t = t with
                {
                    State = TransferState.AwaitingAcceptance, Path = peer.Path, Error = null,
                    AnswerBy = BeamTime.Now() + 300,
                };
                Report(t);
                await Delay(1600, cts.Token);
            }
            else
            {
                t = t with { State = TransferState.Resuming, Path = peer.Path, Error = null, ResumedBytes = from };
                Report(t);
                await Delay(400, cts.Token);
            }
            await Move(t, names, peer.BytesPerSecond, cts.Token, from);
            if (!t.Guest)
                ReplaceDevice(Device(deviceId) with
                {
                    LastConnectedAt = BeamTime.Now(), LastStatus = LastStatus.Connected,
                });
        }
        catch (OperationCanceledException) when (!_life.IsCancellationRequested)
        {
            // A cancel meant as a pause is told apart by its token source being in the paused set;
            // only other cancels end the transfer.
            bool paused;
            lock (Gate) paused = _pausedAttempts.Remove(cts);
            if (!paused)
                EndTransfer(t.TransferId, TransferState.Cancelled, new BeamError("cancelled", "cancelled"), null);
        }
        catch (BeamException)
        {
        }
    }

    /// <summary>
    /// Moves the bytes at roughly the device's speed, reporting progress every tick, then
    /// verifies and completes the transfer.
    /// </summary>
    private async Task Move(TransferInfo t, string[] names, long bytesPerSecond, CancellationToken ct, long from)
    {
        t = t with { State = TransferState.Transferring };
        // At least one byte, so an empty transfer still runs one tick and the ETA division stays
        // defined.
        var total = Math.Max(1L, t.TotalBytes);
        // A floor of 1,000,000 bytes per second keeps a slow or zero-speed peer from stalling the
        // loop.
        var rate = Math.Max(1_000_000L, bytesPerSecond);
        // A resume offset outside 0..total is clamped, so a stale or oversized offset cannot start
        // past the end or below zero.
        var done = Math.Clamp(from, 0L, total);
        var tickMs = 100d;
        var tick = 0;
        while (done < total)
        {
            ct.ThrowIfCancellationRequested();
            // Jitter spans 0.85 to 1.14; at 40,000,000 B/s one 100 ms tick moves between 3,400,000
            // and 4,560,000 bytes.
            var jitter = 0.85 + RandomNumberGenerator.GetInt32(0, 30) / 100d;
            var speed = (long)(rate * jitter);
            done = Math.Min(total, done + (long)(speed * tickMs / 1000d));
            var eta = (total - done) / Math.Max(1L, speed);
            // The shown file changes every 25 ticks, about every 2.5 seconds, and wraps round the
            // list of names.
            var current = names.Length != 0 ? names[tick++ / 25 % names.Length] : null;
            t = t with { BytesDone = done, SpeedBps = speed, EtaSecs = eta, CurrentPath = current };
            Report(t);
            await Delay(tickMs, ct);
        }
        t = t with { State = TransferState.VerifyingIntegrity, SpeedBps = 0, EtaSecs = null, CurrentPath = null };
        Report(t);
        await Delay(500, ct);
        // Leaves the running set before completion is reported, so the recompute that follows no
        // longer counts it.
        lock (Gate) _running.Remove(t.TransferId);
        CollisionRule rule;
        // Without a recorded rule the outcome is Rename, which keeps every name and reports
        // nothing skipped or replaced.
        lock (Gate) rule = _offerRules.TryGetValue(t.TransferId, out var r) ? r : CollisionRule.Rename;
        var receiving = t.Direction == TransferDirection.Receive;
        t = t with
        {
            State = TransferState.Completed, AnswerBy = null, Verified = true, FinishedAt = BeamTime.Now(),
            OpenFolder = receiving && OpenFolderSetting(),
            SavedAs = receiving ? rule == CollisionRule.Skip ? names.Skip(1).ToArray() : names : [],
            SkippedExisting = receiving && rule == CollisionRule.Skip ? 1 : 0,
            Replaced = receiving && rule == CollisionRule.Overwrite ? 1 : 0,
        };
        Report(t);
        Recompute();
    }

    /// <summary>
    /// Closes the pairing window when its time is up, unless it was reopened meanwhile.
    /// </summary>
    private async Task ClosePairingWindow(TimeSpan after, int version, EntryPath entry)
    {
        await Delay(after.TotalMilliseconds, default);
        lock (Gate)
        {
            // Nothing is closed if the window was reopened (its version changed) or already closed.
            if (version != _pairingWindowVersion || _pairingOpenUntil is null)
                return;
            _pairingOpenUntil = null;
        }
        OnStatus(CurrentStatus());
        // Passing null clears any incoming request shown for this entry path once the window
        // shuts.
        IncomingPairingRequest(entry, null);
    }

    /// <summary>
    /// Rejects a pairing request nobody answered within its window.
    /// </summary>
    private async Task ExpirePairingRequest(FakePairing p, int window)
    {
        await Delay(window * 1000d, default);
        bool unanswered;
        // Read under the lock, since approval or ending may race with this timer.
        lock (Gate) unanswered = !p.Approved && !p.Ended;
        if (unanswered)
            FinishPairing(p, new BeamError("pairing_rejected", "the pairing request was not answered in time"), null, null);
    }

    /// <summary>
    /// Joining a pairing, played by the pairing's script: E (code no longer valid),
    /// W (wrong code), R (declined), N (no answer); anything else goes on to verify.
    /// </summary>
    private async Task RunJoin(FakePairing p)
    {
        Update(p, PairingState.Connecting);
        await Delay(900, default);
        if (p.Script == "E")
        {
            FinishPairing(p, new BeamError("code_unavailable", "this code is not valid any more"), null, null);
            return;
        }
        if (p.Script == "W")
        {
            FinishPairing(p, new BeamError("wrong_code", "the code was wrong; it is used up"), null, null);
            return;
        }
        // Checked after the delay because the pairing may have been ended while connecting.
        if (p.Ended) return;
        OnPairingPeer(new PairingPeer
        {
            PairingId = p.Id, Role = PairingRole.Joiner, Entry = p.Entry,
            DeviceId = p.Peer.DeviceId, Fingerprint = p.Peer.Fingerprint,
            PeerName = p.Peer.PeerName, PeerOs = p.Peer.Os,
            RemoteAddress = p.Entry == EntryPath.Code ? null : "192.168.1.51:47470",
            Path = p.Entry == EntryPath.Code ? null : PathKind.Lan,
            Guest = p.Guest,
        });
        Update(p, PairingState.AwaitingPairingApproval);
        // The N script waits 60 seconds so the timeout path is exercised; other scripts wait 3.5
        // seconds.
        await Delay(p.Script == "N" ? 60000 : 3500, default);
        // Checked again because the pairing may have ended during the wait.
        if (p.Ended) return;
        if (p.Script == "R")
        {
            FinishPairing(p, new BeamError("pairing_rejected", "the other computer declined the pairing"), null, null);
            return;
        }
        if (p.Script == "N")
        {
            FinishPairing(p, new BeamError("timeout", "the other computer did not answer in time"), null, null);
            return;
        }
        StartVerify(p);
    }

    /// <summary>
    /// An incoming transfer with this id that has not ended yet.
    /// </summary>
    private static bool IsOpenIncoming(TransferInfo x, string transferId)
        => x.TransferId == transferId && x.Direction == TransferDirection.Receive && !x.IsFinal;

    /// <summary>
    /// The guest session, now transferring, with the transfer added to it.
    /// </summary>
    private static GuestSession WithTransfer(GuestSession s, TransferInfo t)
        => s with { State = GuestState.Transferring, Transfers = [.. s.Transfers, t.TransferId] };

    /// <summary>
    /// A history entry belonging to the transfer.
    /// </summary>
    private static bool IsEntryOf(HistoryEntry e, TransferInfo t) => e.TransferId == t.TransferId;

    /// <summary>
    /// A saved name of the transfer as a history file, not yet on disk.
    /// </summary>
    private static HistoryFile PlannedFile(string dir, string n, TransferInfo t)
        => new HistoryFile
        {
            Name = n,
            Path = System.IO.Path.Combine(dir, n),
            IsFolder = !System.IO.Path.HasExtension(n) && t.FileCount > t.SavedAs.Count,
            Category = CategoryOf(n, false),
            OpensSafely = OpensSafely(n, false),
            Exists = false,
        };

    /// <summary>
    /// The device with this id.
    /// </summary>
    private static bool IsDevice(TrustedDevice d, string deviceId) => d.DeviceId == deviceId;

    /// <summary>
    /// The device with its pending count, reachability and live connection filled in.
    /// </summary>
    private TrustedDevice WithLiveState(TrustedDevice d, Dictionary<string, int> pending)
        => d with
        {
            PendingTransfers = pending.GetValueOrDefault(d.DeviceId),
            Reachability = d.LastStatus switch
            {
                null => Reachability.Unknown,
                LastStatus.Connected => d.Path.GetValueOrDefault() == PathKind.Lan
                    ? Reachability.LocalDirect
                    : Reachability.InternetDirect,
                _ => Reachability.NotReachable,
            },
            ConnectedNow = (Connections.TryGetValue(d.DeviceId, out var c) && c.State == ConnectState.Connected)
                           || Transfers.Any(t => IsMovingFor(t, d)),
        };

    /// <summary>
    /// A transfer with the device that is moving or checking bytes right now.
    /// </summary>
    private static bool IsMovingFor(TransferInfo t, TrustedDevice d)
        => t.DeviceId == d.DeviceId
           && t.State is TransferState.Transferring or TransferState.Resuming or TransferState.VerifyingIntegrity;
}
