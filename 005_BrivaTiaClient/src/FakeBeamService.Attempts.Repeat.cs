// The fake transfer service: scripted send attempts, pairings and pairing
// windows, played out with delays instead of a second device.

using System.Runtime.CompilerServices;
using System.Text.Json;

namespace BrivaTia.Client;

public sealed partial class FakeBeamService : BeamServiceBase
{
    /// <summary>
    /// Plays out one send attempt for t without a real peer. The flow is a reachability check, then
    /// either an acceptance request or a resume, then Move. `from` is the byte count already sent,
    /// and 0 means a fresh send.
    /// </summary>
    private async Task Check(TransferInfo t, string deviceId, IReadOnlyList<string> names, long from, CancellationTokenSource cts)
    {
        try
        {
            var d = t.Guest
                ? new TrustedDevice { DeviceId = deviceId, PeerName = t.DeviceName }
                : Device(deviceId);

            FakePeer peer;
            // A device with no scripted entry in _peers is treated as a reachable LAN peer at
            // 40,000,000 bytes per second.
            lock (Gate)
                peer = _peers.TryGetValue(deviceId, out var pe) ? pe
                    : new FakePeer(d.PeerName, d.Os, true, PathKind.Lan, 40_000_000L);

            await Delay(900, cts.Token);

            // An unreachable attempt fails only after a further 2500 ms, on top of the 900 ms
            // already waited.
            if (!peer.Reachable)
            {
                await Delay(2500, cts.Token);
                if (!t.Guest)
                    ReplaceDevice(d with { LastStatus = LastStatus.Unreachable, Path = null });

                var error = new BeamError("unreachable", "no address of the device answered");
                bool oneTime;
                // Transfers listed in _oneTime end at once as DirectUnavailable instead of waiting
                // for another attempt.
                lock (Gate) oneTime = _oneTime.Contains(t.TransferId);
                if (oneTime)
                {
                    EndTransfer(t.TransferId, TransferState.DirectUnavailable, error, null);
                    return;
                }
                // Any other unreachable transfer leaves _running and goes back to
                // WaitingForDevice. Its next attempt is set 600 BeamTime units ahead, and its
                // speed and ETA are cleared.
                lock (Gate) _running.Remove(t.TransferId);
                Report(t with
                {
                    State = TransferState.WaitingForDevice, Error = error,
                    NextAttemptAt = BeamTime.Now() + 600, SpeedBps = 0, EtaSecs = null
                });
                Recompute();
                return;
            }

            // A fresh send waits for the receiver to accept, with a deadline 300 ahead. A nonzero
            // `from` skips acceptance and records the bytes being resumed.
            if (from == 0)
            {
                t = t with { State = TransferState.AwaitingAcceptance, Path = peer.Path, Error = null, AnswerBy = BeamTime.Now() + 300 };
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
            // The stored device is read again here instead of reusing d, which was captured before
            // the awaits.
            if (!t.Guest)
                ReplaceDevice(Device(deviceId) with { LastConnectedAt = BeamTime.Now(), LastStatus = LastStatus.Connected });
        }
        catch (OperationCanceledException) when (!_life.IsCancellationRequested)
        {
            bool paused;
            // A token found in _pausedAttempts marks a pause rather than a cancel, so the transfer
            // is left open. Removing the token also uses up that mark.
            lock (Gate) paused = _pausedAttempts.Remove(cts);
            if (!paused)
                EndTransfer(t.TransferId, TransferState.Cancelled, new BeamError("cancelled", "cancelled"), null);
        }
        catch (BeamException)
        {
        }
    }

    /// <summary>
    /// Returns a new session in Transferring with t's id appended. s itself is left as it was.
    /// </summary>
    private static GuestSession AddTransfer(GuestSession s, TransferInfo t)
        => s with { State = GuestState.Transferring, Transfers = [.. s.Transfers, t.TransferId] };

    /// <summary>
    /// A name without an extension counts as a folder only while FileCount exceeds SavedAs.Count.
    /// For example, "Photos" with 12 files and 3 saved names is a folder, but not with 3 and 3.
    /// </summary>
    private static HistoryFile HistoryFileFor(TransferInfo t, string dir, string n)
        => new HistoryFile
        {
            Name = n,
            Path = System.IO.Path.Combine(dir, n),
            IsFolder = !System.IO.Path.HasExtension(n) && t.FileCount > t.SavedAs.Count,
            Category = CategoryOf(n, false),
            OpensSafely = OpensSafely(n, false),
            Exists = false
        };

    // A device as shown: its waiting transfers, how it can be reached, and
    // whether something is moving with it right now.
    private TrustedDevice WithLiveState(TrustedDevice d, Dictionary<string, int> pending)
    {
        var shown = d with { PendingTransfers = pending.GetValueOrDefault(d.DeviceId) };
        // A device never contacted shows Unknown. A Connected device shows Lan or Tunnel depending
        // on its path, and every other status shows NotReachable.
        shown.Reachability = d.LastStatus switch
        {
            null => Reachability.Unknown,
            LastStatus.Connected => d.Path.GetValueOrDefault() == PathKind.Lan ? Reachability.Lan : Reachability.Tunnel,
            _ => Reachability.NotReachable,
        };
        // Only an open connection or a transfer that is actually moving data counts. Waiting or
        // awaiting acceptance does not.
        shown.ConnectedNow =
            (Connections.TryGetValue(d.DeviceId, out var c) && c.State == ConnectState.Connected)
            || Transfers.Any(t => t.DeviceId == d.DeviceId
                && t.State is TransferState.Resuming or TransferState.Transferring or TransferState.VerifyingIntegrity);
        return shown;
    }

    private async Task ClosePairingWindow(TimeSpan after, int version, EntryPath entry)
    {
        await Delay(after.TotalMilliseconds);
        lock (Gate)
        {
            // Opening a newer window changes _pairingWindowVersion, so this older timer does
            // nothing. It also does nothing if the window is already closed.
            if (version != _pairingWindowVersion || _pairingOpenUntil is null) return;
            _pairingOpenUntil = null;
        }
        // The status and request callbacks run outside the lock.
        OnStatus(CurrentStatus());
        IncomingPairingRequest(entry, null);
    }

    private async Task ExpirePairingRequest(FakePairing p, int window)
    {
        // The window is given in seconds, so 30 becomes 30,000 ms.
        await Delay((window * 1000d));
        lock (Gate)
            if (p.Approved || p.Ended) return;
        FinishPairing(p, new BeamError("pairing_rejected", "the pairing request was not answered in time"));
    }

    /// <summary>
    /// Script "E" or "W" fails right after connecting. Any other script shows the peer and waits
    /// for approval. Code entry exposes no address or path.
    /// </summary>
    private async Task RunPairing(FakePairing p)
    {
        Update(p, PairingState.Connecting);
        await Delay(900);
        if (p.Script == "E")
        {
            FinishPairing(p, new BeamError("code_unavailable", "this code is not valid any more"));
            return;
        }
        if (p.Script == "W")
        {
            FinishPairing(p, new BeamError("wrong_code", "the code was wrong; it is used up"));
            return;
        }
        if (p.Ended) return;

        OnPairingPeer(new PairingPeer
        {
            PairingId = p.Id, Role = PairingRole.Joiner, Entry = p.Entry,
            DeviceId = p.Peer.DeviceId, Fingerprint = p.Peer.Fingerprint,
            PeerName = p.Peer.PeerName, PeerOs = p.Peer.Os,
            RemoteAddress = p.Entry == EntryPath.Code ? null : "192.168.1.51:47470",
            Path = p.Entry == EntryPath.Code ? null : PathKind.Lan,
            Guest = p.Guest
        });
        Update(p, PairingState.AwaitingPairingApproval);
        // Script "N" waits 60,000 ms and then times out, and "R" declines after 3500 ms. Any other
        // script goes on to verification.
        await Delay(p.Script == "N" ? 60_000 : 3500);
        // A pairing ended during the wait stops here without a second result.
        if (p.Ended) return;
        if (p.Script == "R")
            FinishPairing(p, new BeamError("pairing_rejected", "the other computer declined the pairing"));
        else if (p.Script == "N")
            FinishPairing(p, new BeamError("timeout", "the other computer did not answer in time"));
        else
            StartVerify(p);
    }
}
