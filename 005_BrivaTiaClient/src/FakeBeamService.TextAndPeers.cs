using System.Text.Json;
using System.Text.RegularExpressions;
namespace BrivaTia.Client;
/// <summary>
/// Fake Core for the development client. It implements the documented behaviour
/// without any network or socket file.
/// </summary>
public sealed partial class FakeBeamService : BeamServiceBase
{
    private static readonly HashSet<string> SafeExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg",".jpeg",".png",".gif",".heic",".webp",".bmp",".tif",".tiff",".pdf",".txt",".md",
          ".mp3",".m4a",".wav",".flac",".mp4",".mov",".m4v",".mkv" };

    private static readonly Regex UrlPattern = new(@"https?://[^\s<>""']+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The body goes to the given folder, else the device's receive folder,
    /// else the download folder. Characters a file name cannot hold become '_',
    /// and the name always ends in .txt.
    /// </summary>
    public override Task<SavedText> SaveTextAsync(
        string transferId, string? destination = null, string? name = null,
        CancellationToken ct = default)
    {
        EnsureReady();
        TextMessage m;
        string dir;
        lock (Gate)
        {
            if (!_texts.TryGetValue(transferId, out m!) || m.Transfer.Direction != TransferDirection.Receive)
                throw NotFound("no received text");
            // The fallback chain runs inside the lock so the device list and settings are read
            // together. A device that is no longer paired falls through to the download folder.
            dir = destination
                  ?? _devices.FirstOrDefault(d => d.DeviceId == m.DeviceId)?.ReceiveDir
                  ?? _settings.DownloadDir
                  ?? throw Invalid("no folder: give one or set a download folder");
        }
        // This check runs after the lock, so a relative folder is rejected only once a folder has
        // been chosen. A relative destination never falls back to the default folders.
        if (!Path.IsPathFullyQualified(dir)) throw Invalid("the folder must be an absolute path");

        var wanted = name ?? "Text from " + m.DeviceName;
        // Slashes are replaced even on platforms whose invalid-name set leaves them out, so the
        // name can never reach into a subfolder. A name like "a/b" becomes "a_b".
        var safe = new string(wanted
            .Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' ? '_' : c)
            .ToArray())
            .Trim();
        // The comparison ignores case, so "Notes.TXT" is kept as it is. An empty or all-space name
        // ends up as just ".txt".
        if (!safe.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) safe += ".txt";

        return Task.FromResult(new SavedText { Path = Path.Combine(dir, safe), SavedAs = safe });
    }

    public override async Task<SendResult> SendClipboardFilesAsync(
        IReadOnlyList<string> deviceIds, IReadOnlyList<string> paths, CancellationToken ct = default)
    {
        EnsureReady();
        if (paths.Count == 0) throw Invalid("nothing to send");
        // A folder anywhere in the list rejects the whole send before anything is measured, so
        // clipboard sends only ever carry plain files.
        if (paths.Any(Directory.Exists)) throw Invalid("clipboard content is files only");
        var (_, bytes) = Measure(paths);
        // The limit is 64 * 1024 * 1024 = 67,108,864 bytes. A total of exactly that size is still
        // sent, and one byte more fails with too_large.
        if (bytes > TextLimits.ClipboardMaxBytes)
            throw new BeamException("too_large", "clipboard content over 64 MiB");

        var result = await SendToAsync(deviceIds, paths, true, ct);
        foreach (var id in result.TransferIds)
        {
            // A transfer that has already left the list is skipped, not re-reported as clipboard.
            var t = Transfers.FirstOrDefault(x => x.TransferId == id);
            if (t is not null) Report(t with { Origin = TransferOrigin.Clipboard });
        }
        return result;
    }

    /// <summary>
    /// Development-only: a text arriving from the given (or first) trusted device.
    /// It is offered like a file and delivered at once when it is accepted automatically.
    /// </summary>
    public string? SimulateIncomingText(string text, TextKind kind = TextKind.Text, string? deviceId = null)
    {
        if (State != CoreState.Ready) return null;
        TrustedDevice? device;
        lock (Gate)
            device = deviceId is null ? _devices.FirstOrDefault() : _devices.FirstOrDefault(d => d.DeviceId == deviceId);
        if (device is null) return null;

        var hints = Read(text);
        // A text's size always counts as acceptable, so only the device and byte count decide
        // whether to ask.
        var (auto, reason, _) = DecideOffer(device, text: true, bytes: hints.Bytes);
        var t = new TransferInfo
        {
            TransferId = NewHexId(), Direction = TransferDirection.Receive,
            DeviceId = device.DeviceId, DeviceName = device.DisplayName,
            Kind = TransferKind.Text, State = TransferState.AwaitingAcceptance,
            EntryCount = 1, TotalBytes = hints.Bytes, Path = PathKind.Lan, StartedAt = BeamTime.Now(),
            AskReason = reason, AnswerBy = auto ? null : BeamTime.Now() + 300,
        };
        // The text is stored before the offer is raised, so SaveTextAsync and DeliverText can find
        // it from inside any handler.
        lock (Gate) _texts[t.TransferId] = new TextMessage
        {
            Transfer = t, Text = text, Characters = hints.Characters, Lines = hints.Lines,
            Kind = hints.Content, SenderHint = kind == TextKind.Text ? null : kind,
            Urls = hints.Urls, AutoAccepted = auto,
        };

        // The same row a file offer shows.
        var offer = new TransferOffer { Transfer = t, TopLevel = [], AutoAccepted = auto };
        // Only offers that need an answer wait. An automatic one is delivered below and never sits
        // in the waiting list.
        if (!auto) lock (Gate) _offersWaiting[t.TransferId] = offer;
        OnOffer(offer);
        Recompute();
        // An automatic accept delivers the body at once.
        if (auto) DeliverText(t);
        return t.TransferId;
    }

    /// <summary>
    /// The body arrives: the transfer completes verified, the offer leaves the
    /// waiting list and the text is reported.
    /// </summary>
    void DeliverText(TransferInfo t)
    {
        var done = t with
        {
            State = TransferState.Completed, BytesDone = t.TotalBytes, Verified = true,
            FinishedAt = BeamTime.Now(), AnswerBy = null, AskReason = null,
        };
        TextMessage m;
        lock (Gate)
        {
            // The stored record is replaced rather than changed, so anyone holding the earlier
            // TextMessage keeps the old transfer state.
            m = _texts[t.TransferId] with { Transfer = done };
            _texts[t.TransferId] = m;
            _offersWaiting.Remove(t.TransferId);
        }
        // The completed transfer is reported before the text event, so listeners see the transfer
        // finished when the body arrives.
        Report(done);
        OnTextReceived(m);
        Recompute();
    }

    private async Task ObserveSwap()
    {
        await Delay(1500);
        OnNearby(NearbyNow());
    }

    private sealed record FakePeer(string Name, string Os, bool Reachable,
        PathKind Path, long BytesPerSecond);

    private sealed class FakePairing
    {
        public required string Id;
        public PairingState State = PairingState.Connecting;
        public required PairingRole Role;
        public required EntryPath Entry;
        public string Script = "";
        public string Code = "";
        public required TrustedDevice Peer;
        public bool Approved;
        public bool ConfirmedHere;
        public bool Ended;
        public string? RepairOf;
        public bool Guest;
    }

    /// <summary>One recorded <c>text.send</c>.</summary>
    public sealed record SentText(
        IReadOnlyList<string> DeviceIds, string Text, TextKind Kind, string JobId);
}
