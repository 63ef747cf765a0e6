/*
 * Simulates a file-transfer service in memory: it plays a transfer through progress, integrity
 * check and completion; re-pairs a known device by one chosen route; and validates and applies a
 * settings change. Collections and settings shared between these paths (_running, _offerRules,
 * _pairings, _settings, _history) are read or written only inside a lock on Gate. Settings changes
 * are built on a copy inside that lock and stored in one assignment. Change notifications are
 * raised only after the lock is released.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace BrivaTia.Client;

/// <summary>
/// An in-memory service for the acceptance suite and for core testing.
/// </summary>
public sealed partial class FakeBeamService : BeamServiceBase
{
    // -------------------------------------------------------------- commands

    private async Task RunTransferAsync(TransferInfo t, long from, long bytesPerSecond, string[] names,
        CancellationToken ct)
    {
        // This state is not reported on its own; it first goes out with the first progress step,
        // so if the loop never runs it is never reported.
        t = t with { State = TransferState.Transferring };

        // The total is at least 1, so an empty transfer still has a positive total. The rate has a
        // floor of 1,000,000 bytes per second, so a bytesPerSecond of 0 simulates 1,000,000.
        long total = Math.Max(1, t.TotalBytes), rate = Math.Max(1_000_000, bytesPerSecond);
        // The resume offset is clamped into 0..total; an offset at or past the total skips the
        // loop and goes straight to verification.
        long done = Math.Clamp(from, 0, total);
        double stepMs = 100.0;                       // 10 progress events a second

        int next = 0;
        while (done < total)
        {
            // Cancellation is checked once per step here and again inside Delay, so a cancel ends
            // the simulation within about one 100 ms step.
            ct.ThrowIfCancellationRequested();

            // A real Wi-Fi link wobbles around its nominal speed instead of holding an exact
            // line: each step draws a rate from 85-114% of the nominal and the ETA is worked
            // out from that same value, so a transfer's speed and its remaining estimate always
            // describe the same instant and never disagree with each other.
            double jitter = 0.85 + (RandomNumberGenerator.GetInt32(0, 30) / 100.0);
            long speed = (long)(rate * jitter);

            // Each step adds a tenth of a second's worth of bytes. At a speed of 1,000,000 that is
            // 100,000 bytes, so a 1,000,000-byte transfer takes about ten steps. Math.Min stops
            // the count from passing the total.
            done = Math.Min(total, done + (long)(speed * stepMs / 1000.0));
            // Integer division truncates the ETA to whole seconds, so 250,000 bytes left at
            // 1,000,000 per second reports 0.
            long eta = (total - done) / Math.Max(1, speed);
            // The shown name changes every 25 steps, about 2.5 seconds, and cycles. With two
            // names, steps 0-24 show the first, 25-49 the second, and step 50 shows the first
            // again. With no names it is null.
            string? current = names.Length > 0 ? names[(next++ / 25) % names.Length] : null;

            t = t with { BytesDone = done, SpeedBps = speed, EtaSecs = eta, CurrentPath = current };
            Report(t);
            await Delay(stepMs, ct);
        }

        // Verification clears the live figures and is reported, then holds for 500 ms before
        // completion.
        t = t with { State = TransferState.VerifyingIntegrity, SpeedBps = 0, EtaSecs = null, CurrentPath = null };
        Report(t);
        await Delay(500, ct);

        CollisionRule rule;
        lock (Gate)
        {
            // The transfer leaves _running before the completed state is reported.
            _running.Remove(t.TransferId);
        }
        lock (Gate)
        {
            // With no rule recorded for this transfer, the outcome is worked out as if the rule
            // were Rename.
            rule = _offerRules.TryGetValue(t.TransferId, out CollisionRule r)
                ? r : CollisionRule.Rename;
        }
        bool receive = t.Direction == TransferDirection.Receive;
        // Only a received transfer gets saved names and collision counts. Under Skip the first
        // name is treated as the existing file: with names a, b, c, SavedAs is b, c and
        // SkippedExisting is 1. Under Overwrite all names are kept and Replaced is 1. A send
        // reports no saved names.
        t = t with
        {
            State = TransferState.Completed,
            AnswerBy = null,
            Verified = true,
            FinishedAt = BeamTime.Now(),
            OpenFolder = receive && OpenFolderSetting(),
            SavedAs = receive
                ? rule == CollisionRule.Skip ? names.Skip(1).ToArray() : names
                : Array.Empty<string>(),
            SkippedExisting = receive && rule == CollisionRule.Skip ? 1 : 0,
            Replaced = receive && rule == CollisionRule.Overwrite ? 1 : 0
        };
        Report(t);
        // Recompute runs only after the final completed state has been reported.
        Recompute();
    }

    /// <summary>
    /// Pairs again with a known device in exactly one of the given ways; a pairing made
    /// directly is marked as the repair of that device.
    /// </summary>
    public override async Task<RepairResult> RepairDeviceAsync(string deviceId, RepairWay way, CancellationToken ct)
    {
        EnsureReady();
        // Device is called with its result discarded, before the way is checked.
        Device(deviceId);
        // Exactly one of these five must be set. Seconds and InvitationAddresses are not counted,
        // because they only qualify a Mode route. A way with both Code and Mode set counts 2 and
        // is rejected.
        if (new object?[] { way.Invitation, way.Addresses, way.ShortId, way.Code, way.Mode }
            .Count(x => x != null) != 1)
        {
            throw Invalid("give exactly one way to reach the other device");
        }

        string? pairedId = null;
        RepairResult result;
        // The pairing id is kept in pairedId as well as in the result, so the pairing record can
        // be stamped once the awaited pairing has returned.
        if (way.Invitation is { } invitation) result = new RepairResult { PairingId = pairedId = await PairWithInvitationAsync(invitation, ct) };
        else if (way.Addresses is { } addresses) result = new RepairResult { PairingId = pairedId = await PairWithAddressAsync(addresses, ct) };
        else if (way.ShortId is { } shortId) result = new RepairResult { PairingId = pairedId = await PairWithNearbyAsync(shortId, ct) };
        else if (way.Code is { } code) result = new RepairResult { PairingId = pairedId = await PairWithCodeAsync(code, ct) };
        else
        {
            // The remaining repair paths open this device's own pairing window; remember which
            // device it repairs.
            _repairNext = deviceId;
            // None of the Mode routes set pairedId, so they never stamp a pairing record here; the
            // link to the device goes only through _repairNext.
            switch (way.Mode)
            {
                case "open":
                {
                    result = new RepairResult { Seconds = await OpenPairingAsync(way.Seconds, ct) };
                    break;
                }
                case "create_invitation":
                {
                    Invitation made = await CreateInvitationAsync(way.Seconds, way.InvitationAddresses, ct);
                    result = new RepairResult { InvitationText = made.Text, Seconds = made.Seconds };
                    break;
                }
                case "create_code":
                {
                    PairingCode made = await CreatePairingCodeAsync(ct);
                    result = new RepairResult { PairingId = made.PairingId };
                    break;
                }
                // A Mode that is null or not one of the three names is rejected here, after
                // _repairNext has already been set.
                default: throw Invalid("unknown mode");
            }
        }

        // Stamp the record only AFTER pairing has succeeded.
        if (pairedId is { } id)
        {
            lock (Gate)
            {
                // If the returned id is not in _pairings, nothing is stamped and no error is
                // raised.
                if (_pairings.TryGetValue(id, out FakePairing? pairing))
                {
                    pairing.RepairOf = deviceId;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Every check runs against the copy in updated. An Invalid thrown partway leaves _settings
    /// exactly as it was, because the copy is stored only at the end of the lock.
    /// </summary>
    public override async Task<BeamSettings> UpdateSettingsAsync(SettingsChange change, CancellationToken ct)
    {
        EnsureReady();
        await Delay(60, ct);
        bool restartMapping = false;
        bool discoveryChanged;
        BeamSettings updated;
        lock (Gate)
        {
            updated = _settings;
            if (change.DeviceName is { } rawName)
            {
                // Trim whitespace AND control characters — never the name's own characters (not
                // even punctuation or emoji), only a character that would corrupt the surrounding
                // text.
                string name = new string(rawName.Trim().Where(c => !char.IsControl(c)).ToArray());
                // Rejection comes after trimming, so a name of only spaces or control characters
                // counts as empty.
                if (name.Length == 0) throw Invalid("the device name is empty");
                // The name is cut to 64 UTF-16 code units.
                updated = updated with { DeviceName = name.Length > 64 ? name[..64] : name };
            }
            if (change.ListenPort is { } port)
            {
                // Port 0 is accepted; only values outside 0..65535 fail.
                if (port < 0 || port > 65535) throw Invalid("\"listen_port\" must be 0 to 65535");
                updated = updated with { ListenPort = port };
            }
            if (change.ApprovalWindowSecs is { } window)
                updated = updated with { ApprovalWindowSecs = Math.Clamp(window, 15, 300) };
            // The clear flag wins over a supplied DownloadDir.
            if (change.ClearDownloadDir) updated = updated with { DownloadDir = null };
            else if (change.DownloadDir is { } dir)
            {
                if (!Path.IsPathFullyQualified(dir))
                    throw Invalid("the download folder must be an absolute path");
                // Trailing separators are trimmed, so "/data/in/" becomes "/data/in". A root such
                // as "/" trims to an empty string, which fails the test below, so the path is
                // stored as given.
                string normalized = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                updated = updated with { DownloadDir = normalized is { Length: > 0 } && Path.IsPathFullyQualified(normalized) ? normalized : dir };
            }
            if (change.LanVisible is { } lv)
                updated = updated with { LanVisible = lv };
            // A null LanBrowse means browsing follows LanVisible, which is how the discovery check
            // below reads it.
            if (change.LanBrowseFollowsVisible)
                updated = updated with { LanBrowse = null };
            else if (change.LanBrowse is { } lb)
                updated = updated with { LanBrowse = lb };
            if (change.CollisionRule is { } rule)
            {
                if (rule == CollisionRule.Unknown) throw Invalid("\"collision_rule\" must be rename, skip or overwrite");
                updated = updated with { CollisionRule = rule };
            }
            if (change.PreserveMtime is { } pm)
                updated = updated with { PreserveMtime = pm };
            if (change.ClearSendLimit) updated = updated with { SendLimitBps = null };
            else if (change.SendLimitBps is { } send)
                updated = updated with { SendLimitBps = send > 0 ? Math.Max(8_192, send) : null };
            if (change.ClearReceiveLimit) updated = updated with { ReceiveLimitBps = null };
            else if (change.ReceiveLimitBps is { } recv)
                updated = updated with { ReceiveLimitBps = recv > 0 ? Math.Max(8_192, recv) : null };
            if (change.MaxParallelTransfers is { } parallel)
            {
                if (parallel is < 1 or > 8) throw Invalid("\"max_parallel_transfers\" must be 1 to 8");
                updated = updated with { MaxParallelTransfers = parallel };
            }
            if (change.KeepPartialOnCancel is { } keep)
                updated = updated with { KeepPartialOnCancel = keep };
            if (change.AskBeforeReceiving is { } ask)
                updated = updated with { AskBeforeReceiving = ask };
            if (change.HistoryTextExcerpt is { } history)
                updated = updated with { HistoryTextExcerpt = history };
            if (change.GuestResumeWindowSecs is { } resumeWindow)
            {
                if (resumeWindow is < 0 or > 3600) throw Invalid("\"guest_resume_window_secs\" must be 0 to 3600");
                updated = updated with { GuestResumeWindowSecs = resumeWindow };
            }
            if (change.AutoAcceptTrusted is { } aat) updated = updated with { AutoAcceptTrusted = aat };
            if (change.AutoAcceptText is { } aax) updated = updated with { AutoAcceptText = aax };
            if (change.OpenFolderAfterReceive is { } oar) updated = updated with { OpenFolderAfterReceive = oar };
            // The No flag wins over a supplied maximum.
            if (change.NoAutoAcceptMaxBytes) updated = updated with { AutoAcceptMaxBytes = null };
            else if (change.AutoAcceptMaxBytes is { } maxBytes)
            {
                if (maxBytes <= 0) throw Invalid("\"auto_accept_max_bytes\" must be more than 0, or null");
                updated = updated with { AutoAcceptMaxBytes = maxBytes };
            }
            if (change.NoAutoAcceptBudgetBytes) updated = updated with { AutoAcceptBudgetBytes = null };
            else if (change.AutoAcceptBudgetBytes is { } budget)
            {
                if (budget <= 0) throw Invalid("\"auto_accept_budget_bytes\" must be more than 0, or null");
                updated = updated with { AutoAcceptBudgetBytes = budget };
            }
            // The mapping is restarted only when the value differs from the stored one; resending
            // the current value does nothing.
            if (change.PortMappingEnabled is { } mapping && mapping != _settings.PortMappingEnabled)
            {
                updated = updated with { PortMappingEnabled = mapping };
                restartMapping = true;
            }
            if (change.CheckInterval is { } ci)
            {
                // Only these four interval strings are accepted, matched exactly and
                // case-sensitively.
                if (ci is not ("10m" or "1h" or "12h" or "24h"))
                    throw Invalid("\"check_interval\" must be 10m, 1h, 12h or 24h");
                updated = updated with { CheckInterval = ci };
            }
            if (change.QueueRetention is { } qr)
            {
                if (qr is not ("24h" or "7d" or "30d" or "until_delivered"))
                    throw Invalid("\"queue_retention\" must be until_delivered, 24h, 7d or 30d");
                updated = updated with { QueueRetention = qr };
            }
            if (change.HistoryRetention is { } hr)
            {
                if (!HistoryRetention.All.Contains(hr))
                    throw Invalid("\"history_retention\" must be off, 7d, 30d, 90d or forever");
                // Confirmation is needed only when retention moves from another policy to off
                // while History still has entries.
                if (hr == HistoryRetention.Off && _settings.HistoryRetention != HistoryRetention.Off
                    && !change.HistoryClearConfirmed && _history.Count > 0)
                    throw Invalid("switching the history off deletes it: send history_clear_confirmed");
                updated = updated with { HistoryRetention = hr };
            }
            if (change.PairingServiceEnabled is { } pse)
                updated = updated with { PairingServiceEnabled = pse };
            if (change.ClearPairingServiceUrl)
                updated = updated with { PairingServiceUrl = null };
            else if (change.PairingServiceUrl is { } psu)
            {
                bool loopback = psu.StartsWith("ws://127.0.0.1", StringComparison.OrdinalIgnoreCase)
                    || psu.StartsWith("ws://[::1]", StringComparison.Ordinal)
                    || psu.StartsWith("ws://localhost", StringComparison.OrdinalIgnoreCase);
                if (!psu.StartsWith("wss://", StringComparison.OrdinalIgnoreCase) && !loopback)
                    throw Invalid("the pairing service address must start with wss://");
                updated = updated with { PairingServiceUrl = psu };
            }
            if (change.ClearReflectorAddress)
                updated = updated with { ReflectorAddress = null };
            else if (change.ReflectorAddress is { } ra)
                updated = updated with { ReflectorAddress = ra };
            if (change.InternetReachable is { } ir)
                updated = updated with { InternetReachable = ir };
            // A change to what discovery announces or browses restarts it.
            discoveryChanged = updated.LanVisible != _settings.LanVisible
                || (updated.LanBrowse ?? updated.LanVisible) != (_settings.LanBrowse ?? _settings.LanVisible);
            _settings = updated;
        }
        // Notifications are raised outside the lock, using the copy that was just stored.
        NoteSettings(updated);
        OnStatus(CurrentStatus());
        if (restartMapping)
        {
            // Turning mapping on simulates the configured outcome; turning it off reports Off for
            // the current listen port.
            if (updated.PortMappingEnabled)
                SimulatePortMapping(_o.PortMappingOutcome);
            else
                OnPortMapping(new PortMapping { State = PortMappingState.Off, InternalPort = updated.ListenPort });
        }
        // Pruning runs after the new retention is stored, so it applies the policy just set.
        PruneHistory();
        if (discoveryChanged)
        {
            // Hiding on the network clears the nearby list at once; otherwise discovery is run
            // again through ObserveSwap.
            if (!updated.LanVisible) OnNearby(Array.Empty<NearbyDevice>());
            else Run(ObserveSwap);
        }
        return updated;
    }

}
