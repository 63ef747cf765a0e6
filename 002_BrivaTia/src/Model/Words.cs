using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using System.Windows.Controls;
using BrivaTia.Client;
using BrivaTia.Foundation;

namespace BrivaTia.Model;

/// <summary>
/// Words for what a person sees. Reach, states,
/// progress and the name of a transfer are composed here in the interface's own
/// language: the core ships words only for its log lines.
/// </summary>
public static class Words
{
    /// <summary>
    /// Win32 call that writes a locale-formatted size into the buffer and returns zero when it
    /// fails; Size falls back to plain digits in that case.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern nint StrFormatByteSizeW(long size, StringBuilder buffer, int bufferSize);

    /// <summary>
    /// Any reachability value not named here, including one added later, shows as Checking and not
    /// as unreachable, so an unknown answer never reads as a verdict.
    /// </summary>
    public static Reach ReachOf(IBeamService service, TrustedDevice device) =>
        service.GetReachability(device.DeviceId).State switch
        {
            BrivaTia.Client.Reachability.LocalDirect => Reach.LocalDirect,
            BrivaTia.Client.Reachability.InternetDirect => Reach.InternetDirect,
            BrivaTia.Client.Reachability.NotReachable => Reach.NotReachable,
            _ => Reach.Checking,
        };

    /// <summary>
    /// Only Checking names the device; every other reach shows a fixed sentence, and any value
    /// without its own case reads as not reachable.
    /// </summary>
    public static string Text(Reach reach, string device) => reach switch
    {
        Reach.LocalDirect => T.Get("status.localDirect"),
        Reach.InternetDirect => T.Get("status.internetDirect"),
        Reach.Checking => T.Format("state.checking", device),
        _ => T.Get("status.notReachable"),
    };

    /// <summary>
    /// Checking has no help text of its own and shares the not-reachable help.
    /// </summary>
    public static string Help(Reach reach) => reach switch
    {
        Reach.LocalDirect => T.Get("status.localDirect.help"),
        Reach.InternetDirect => T.Get("status.internetDirect.help"),
        _ => T.Get("status.notReachable.help"),
    };

    /// <summary>
    /// The plain line for the state of a moving or waiting transfer. Failures and
    /// decisions needing a person are not this line: <see cref="Attention"/>.
    /// </summary>
    public static string State(TransferInfo transfer) => transfer.State switch
    {
        TransferState.WaitingForDevice when transfer.Error?.Code == "timeout" && transfer.NextAttemptAt is { } later =>
            T.Format("receive.unanswered", transfer.DeviceName, Clock(BeamTime.FromUnix(later))),
        TransferState.WaitingForDevice => T.Format("state.waiting", transfer.DeviceName),
        TransferState.CheckingAvailability => T.Format("state.checking", transfer.DeviceName),
        TransferState.Connecting => T.Get("state.connecting"),
        TransferState.AwaitingAcceptance =>
            transfer.Direction == TransferDirection.Send
                ? T.Format("state.awaitingAccept", transfer.DeviceName)
                : T.Get("state.connecting"),
        TransferState.Transferring => T.Get("state.transferring"),
        TransferState.Paused => Arrived(transfer.By == Actor.Peer
            ? T.Format("transfer.pausedByPeer", transfer.DeviceName)
            : T.Get("state.paused"), transfer),
        TransferState.Resuming => T.Get("state.resuming"),
        TransferState.VerifyingIntegrity => T.Get("state.verifying"),
        TransferState.Completed => T.Get("state.completed"),
        TransferState.DirectUnavailable => T.Get("state.noDirect"),
        TransferState.Cancelled => T.Get("state.cancelled"),
        TransferState.Failed or TransferState.NeedsAttention => Attention(transfer),
        _ => T.Get("state.connecting"),
    };

    /// <summary>
    /// Arrived so far, between the stopping line and its consent question:
    /// "Paused, 3 GB of 5". A person shouldn't have to hunt for how far a
    /// transfer got.
    /// </summary>
    private static string Arrived(string paused, TransferInfo transfer) =>
        transfer.TotalBytes <= 0
            ? paused
            : paused + ", " + T.Format("transfer.bytes", Size(transfer.BytesDone), Size(transfer.TotalBytes));

    /// <summary>The line beside a complaint mark: what a person should know and do.</summary>
    public static string Attention(TransferInfo transfer)
    {
        // An error code matched here takes priority over ErrorText.For, so the same code can read
        // differently in a transfer line than in other places.
        switch (transfer.Error?.Code)
        {
            // A failed or rejected transfer that carries no error is shown as having no direct
            // connection.
            case null:
                return T.Get("state.noDirect");
            case "declined":
                // Who declined picks the sentence; when the actor is neither side, the neutral
                // wording names the device.
                if (transfer.By == Actor.Local) return T.Get("transfer.declinedHere");
                if (transfer.By == Actor.Peer) return T.Format("transfer.declinedThere", transfer.DeviceName);
                return T.Format("attention.declined", transfer.DeviceName);
            case "timeout":
                // For a receive, the timeout was ours to answer, so its sentence names no device.
                return transfer.Direction == TransferDirection.Receive
                    ? T.Get("receive.timedOut")
                    : T.Format("attention.noAnswer", transfer.DeviceName);
            case "withdrawn_by_peer":
                return T.Format("transfer.withdrawn", transfer.DeviceName);
            // Received-side path and disk problems get folder wording here. Sent-side ones,
            // carrying the same code, fall through to the default case.
            case "unsafe_path" when transfer.Direction == TransferDirection.Receive:
                return T.Get("receive.error.folderChanged");
            case "io" when transfer.Direction == TransferDirection.Receive:
                return T.Get("receive.error.notWritable");
            // The other side can't take it (core: no_space): name the machine.
            case "no_space":
                return T.Format("error.noSpace.receiver", transfer.DeviceName);
            case "source_missing":
                // The error's own path is preferred. Without one, the sentence falls back to the
                // transfer's readable name.
                return T.Format("attention.missing", transfer.Error.Path ?? Title(transfer));
            case "source_changed":
                return T.Format("attention.changed", transfer.Error.Path ?? Title(transfer));
            // The grant was accepted but its rendezvous room is gone before
            // either side met (core: expired).
            case "expired":
                return T.Format("attention.expired", transfer.DeviceName);
            default:
                // Every other code, including unsafe_path and io on a send, is phrased by
                // ErrorText.
                return ErrorText.For(transfer.Error, transfer.DeviceName);
        }
    }

    /// <summary>
    /// Why a person had to be asked (core v4): so a person who was only asked
    /// what the policy could have decided says their policy is asking, and
    /// which policy — that is what they can change.
    /// </summary>
    public static string? AskReason(TransferInfo transfer) => transfer.AskReason switch
    {
        Client.AskReason.Policy => T.New("receive.reason.policy"),
        Client.AskReason.DevicePolicy => T.NewFormat("receive.reason.devicePolicy", transfer.DeviceName),
        Client.AskReason.Guest => T.New("receive.reason.guest"),
        Client.AskReason.NoFolder => T.New("receive.reason.noFolder"),
        Client.AskReason.OverSizeLimit => T.New("receive.reason.overSize"),
        Client.AskReason.OverBudget => T.New("receive.reason.overBudget"),
        _ => null,
    };

    /// <summary>
    /// When a finished transfer finished: arrived items
    /// keep their word on whether anyone checked them. Null while unfinished.
    /// </summary>
    public static string? Finished(TransferInfo transfer) =>
        transfer.State is TransferState.Completed && transfer.FinishedAt is { } finished
            ? transfer.Verified
                ? T.NewFormat("transfer.finished.verified", Date(BeamTime.FromUnix(finished)))
                : T.NewFormat("transfer.finished", Date(BeamTime.FromUnix(finished)))
            : null;

    /// <summary>
    /// The progress line while a turn against an unreachable peer waits out
    /// its backoff — "queued since" says when the line started.
    /// </summary>
    public static string Waiting(TransferInfo transfer)
    {
        // Started is used as it is, not converted with FromUnix, unlike NextAttemptAt.
        var since = T.Format("queued.since", Date(transfer.Started));
        return transfer.NextAttemptAt is { } next
            ? since + ", " + T.Format("queued.nextCheck", Clock(BeamTime.FromUnix(next)))
            : since;
    }

    /// <summary>
    /// A stable platform word for the sentence around it: an
    /// operating-system <em>name</em> is the one enumeration that needs
    /// no caller memory — three translators would hold three sentences that are
    /// each complete alone.
    /// </summary>
    public static string System(string os) => os.ToLowerInvariant() switch
    {
        "windows" => "Windows",
        "macos" => "macOS",
        "linux" => "Linux",
        _ => os.Length > 0 && os != "unknown" ? os : "",
    };

    /// <summary>
    /// One Segoe Fluent glyph per operating system: the
    /// name word never composes one into another string — a translator shapes
    /// around a character and drops it. Unknown and other
    /// families share one default glyph; the word beside it remains the meaning.
    /// </summary>
    public static string SystemGlyph(string os) => os.ToLowerInvariant() switch
    {
        "macos" => "\uE7F4",
        "linux" => "\uE7F8",
        _ => "\uE977",
    };

    /// <summary>
    /// Negative sizes are clamped to zero before formatting. The fallback prints the unclamped
    /// value with no unit.
    /// </summary>
    public static string Size(long bytes)
    {
        // Thirty-two characters is the capacity handed to the native call as the buffer size.
        var buffer = new StringBuilder(32);
        return StrFormatByteSizeW(Math.Max(0, bytes), buffer, buffer.Capacity) == 0
            ? bytes.ToString(CultureInfo.CurrentCulture)
            : buffer.ToString();
    }

    /// <summary>
    /// For example, 1258291 bytes per second reads as "1.20 MB/s".
    /// </summary>
    public static string Speed(long bytesPerSecond) => Size(bytesPerSecond) + "/s";

    /// <summary>
    /// Negative seconds clamp to 0:00. The hour field only appears from one hour upward: 3661 gives
    /// "1:01:01" and 221 gives "3:41". The "h" field wraps after 24 hours.
    /// </summary>
    public static string Duration(long seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return time.TotalHours >= 1
            ? time.ToString("h\\:mm\\:ss", CultureInfo.CurrentCulture)
            : time.ToString("m\\:ss", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Stored times are shown in local time with the current culture's short date and time.
    /// </summary>
    public static string Date(DateTimeOffset when) => when.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Only the short time of day is shown, so a time on another day shows no date.
    /// </summary>
    public static string Clock(DateTimeOffset when) => when.ToLocalTime().ToString("t", CultureInfo.CurrentCulture);

    /// <summary>0…1 for a progress bar; zero when the total isn't known yet.</summary>
    public static double Fraction(TransferInfo transfer)
    {
        // An unknown or zero total shows an empty bar rather than dividing by zero.
        if (transfer.TotalBytes <= 0)
        {
            return 0;
        }
        // Whichever is further, bytes done or bytes resumed, fills the bar, so a resumed transfer
        // does not start from empty. Overshoot is clamped to 1.
        return Math.Clamp((double)Math.Max(transfer.BytesDone, transfer.ResumedBytes) / transfer.TotalBytes, 0, 1);
    }

    /// <summary>What's moving: "71.3 MB of 512.0 MB, 1.2 MB/s, about 3:41".</summary>
    public static string Progress(TransferInfo transfer) => T.Format(
        "transfer.progress",
        Size(transfer.BytesDone),
        Size(transfer.TotalBytes),
        Speed(transfer.SpeedBps),
        transfer.EtaSecs is { } eta ? Duration(eta) : "");

    /// <summary>
    /// A readable name for a transfer: the name given outright, else its
    /// recorded top level's, with how many there were.
    /// </summary>
    public static string Title(TransferInfo transfer)
    {
        // A name given outright always wins, even over recorded top-level names.
        if (!string.IsNullOrWhiteSpace(transfer.Name))
        {
            return transfer.Name;
        }
        // Top-level names are preferred; saved names are used only when no top-level names were
        // recorded.
        var names = transfer.TopLevelNames.Count > 0 ? transfer.TopLevelNames : transfer.SavedAs;
        if (names.Count == 0)
        {
            // With no names at all, the item count is at least one, so the line never says "0
            // items".
            return transfer.DisplayName is { Length: > 0 } shown
                ? shown
                : T.Count("transfer.items", Math.Max(transfer.EntryCount, Math.Max(transfer.FileCount, 1)));
        }
        // The entry count can exceed the names listed. For example, 1 name with EntryCount 5 reads
        // as the first name plus 4 more.
        var count = Math.Max(names.Count, transfer.EntryCount);
        return count > 1 ? T.Count("transfer.nameMore", count - 1, names[0]) : names[0];
    }

    /// <summary>
    /// The one occurrence of the collision choice, in every vocabulary, for
    /// both settings and the per-send ask: only the three
    /// rules a choice may be saved as, labelled the file manager's words.
    /// </summary>
    public static ComboBox CollisionChoice(CollisionRule chosen)
    {
        // SelectedValuePath "Tag" lets SelectedValue read and write the CollisionRule stored on
        // each item.
        var collision = new ComboBox { MinWidth = 160, SelectedValuePath = "Tag" };
        foreach (var (key, rule) in new[]
        {
            ("settings.transfers.collision.keepBoth", CollisionRule.Rename),
            ("settings.transfers.collision.skip", CollisionRule.Skip),
            ("settings.transfers.collision.replace", CollisionRule.Overwrite),
        })
        {
            collision.Items.Add(new ComboBoxItem { Content = T.Get(key), Tag = rule });
        }
        // Any rule other than these three is shown as keep both (Rename), because only these three
        // may be saved.
        collision.SelectedValue = chosen is CollisionRule.Skip or CollisionRule.Overwrite
            ? chosen : CollisionRule.Rename;
        // The combo box has no visible label of its own, so screen readers get the setting's name
        // here.
        AutomationProperties.SetName(collision, T.Get("settings.transfers.collision"));
        return collision;
    }

    /// <summary>
    /// The digits, spaced into the sentence.
    /// </summary>
    public static string Fingerprint(string fingerprint) => fingerprint.Replace('-', ' ');

    /// <summary>
    /// Just the start of it — only to tell two devices with the same name apart,
    /// never for checking.
    /// </summary>
    public static string ShortFingerprint(string fingerprint) =>
        string.Join(" ", fingerprint.Split('-', ' ').Take(2));
}
