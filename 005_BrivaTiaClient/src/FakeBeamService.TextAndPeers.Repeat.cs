/*
 * Handles received text and clipboard sends for an in-process beam service. SaveTextAsync works
 * out a folder and a cleaned .txt name for a received text. SendClipboardFilesAsync checks the
 * files, sends them through SendToAsync, then re-reports each transfer as clipboard-origin.
 * SimulateIncomingText stores a receive transfer in _texts and raises an offer. Auto-accepted
 * offers are finished at once by DeliverText. In this code _texts and _offersWaiting are touched
 * only under the Gate lock, while events are raised outside it.
 */
namespace BrivaTia.Client;

/// <summary>
/// A stand-in "core" for running without the Rust binary.
/// </summary>
public sealed partial class FakeBeamService : BeamServiceBase
{
 // What arrived as text can still be kept as a file (ae-textshare-11): the name
 // goes into the chosen folder, the device's folder or the download folder.
 public override Task<SavedText> SaveTextAsync(string transferId, string? destination = null,
 string? name = null, CancellationToken ct = default)
 {
  EnsureReady();
  TextMessage m;
  string dir;
  lock (Gate)
  {
   // Only received texts qualify, so a sent text with this id is reported as not found.
   if (!_texts.TryGetValue(transferId, out m!) || m.Transfer.Direction != TransferDirection.Receive)
    throw NotFound("no received text");
   // The folder comes from the explicit destination first, then the sending device's ReceiveDir,
   // then the download folder. An empty destination is not null, so it gets past here and fails
   // the absolute-path check below.
   dir = destination ?? _devices.FirstOrDefault(d => d.DeviceId == m.DeviceId)?.ReceiveDir
    ?? _settings.DownloadDir
    ?? throw Invalid("no folder: give one or set a download folder");
  }
  if (!Path.IsPathFullyQualified(dir))
   throw Invalid("the folder must be an absolute path");
  // Every invalid file-name character and both slash kinds become '_', so a name like
  // "notes/today" turns into "notes_today.txt".
  var file = new string((name ?? "Text from " + m.DeviceName)
   .Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' ? '_' : c)
   .ToArray()).Trim();
  // The check ignores case, so "Notes.TXT" is kept as given while "report" becomes "report.txt".
  if (!file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) file += ".txt";
  // Only the path is composed and returned; nothing is written to disk here.
  return Task.FromResult(new SavedText { Path = Path.Combine(dir, file), SavedAs = file });
 }

 public override async Task<SendResult> SendClipboardFilesAsync(IReadOnlyList<string> deviceIds,
 IReadOnlyList<string> paths, CancellationToken ct = default)
 {
  EnsureReady();
  if (paths.Count == 0) throw Invalid("nothing to send");
  // A single folder anywhere in the list rejects the whole send.
  if (paths.Any(Directory.Exists)) throw Invalid("clipboard content is files only");
  // The limit is 67,108,864 bytes; the L suffix keeps the product in long.
  if (Measure(paths).Bytes > 64L * 1024 * 1024) throw new BeamException("too_large", "clipboard content over 64 MiB");
  var r = await SendToAsync(deviceIds, paths, clipboard: true, ct);
  foreach (var id in r.TransferIds)
  {
   var t = Transfers.FirstOrDefault(t => t.TransferId == id);
   // Ids not found in Transfers are skipped silently.
   if (t is not null) Report(t with { Origin = TransferOrigin.Clipboard });
  }
  return r;
 }

 public string SimulateIncomingText(string text, TextKind kind = TextKind.Text,
  string? deviceId = null)
 {
  // Returns null instead of throwing when the core is not ready or no device matches.
  if (State != CoreState.Ready) return null!;
  TrustedDevice d;
  lock (Gate)
   d = deviceId is null ? _devices.FirstOrDefault()! : _devices.FirstOrDefault(x => x.DeviceId == deviceId)!;
  if (d is null) return null!;
  var prep = Read(text);
  // Only auto-accepted offers carry no answer deadline.
  var (auto, reason, _) = DecideOffer(d, texty: true, prep.Bytes);
  var t = new TransferInfo
  {
   TransferId = NewHexId(), Direction = TransferDirection.Receive, DeviceId = d.DeviceId,
   DeviceName = d.DisplayName, Kind = TransferKind.Text,
   State = TransferState.AwaitingAcceptance, EntryCount = 1, TotalBytes = prep.Bytes,
   Path = PathKind.Lan, StartedAt = BeamTime.Now(),
   AskReason = reason, AnswerBy = auto ? null : BeamTime.Now() + 300,
  };
  lock (Gate) _texts[t.TransferId] = new TextMessage
  {
   Transfer = t, Text = text, Characters = prep.Characters, Lines = prep.Lines, Kind = prep.Content,
   SenderHint = kind == TextKind.Text ? null : kind, Urls = prep.Urls,
   AutoAccepted = auto };
  var offer = new TransferOffer { Transfer = t, TopLevel = Array.Empty<string>(), AutoAccepted = auto };
  // Only offers needing an answer wait here; DeliverText removes them again.
  if (!auto) lock (Gate) _offersWaiting[t.TransferId] = offer;

  // The offer is raised and state recomputed before delivery, so listeners see the awaiting
  // transfer before its completion.
  OnOffer(offer);
  Recompute();
  if (auto) DeliverText(t);
  return t.TransferId;
 }

 private void DeliverText(TransferInfo t)
 {
  var done = t with { State = TransferState.Completed, BytesDone = t.TotalBytes, Verified = true,
    FinishedAt = BeamTime.Now(), AnswerBy = null, AskReason = null };
  TextMessage m;
  lock (Gate)
  {
   // The entry must already exist, having been stored by SimulateIncomingText.
   m = _texts[t.TransferId] with { Transfer = done };
   _texts[t.TransferId] = m;
   _offersWaiting.Remove(t.TransferId);
  }
  Report(done);
  OnTextReceived(m);
  Recompute();
 }

 private static readonly HashSet<string> SafeExtensions = new(StringComparer.OrdinalIgnoreCase)
  { ".jpg", ".jpeg", ".png", ".gif", ".heic", ".webp", ".bmp", ".tif", ".tiff",
    ".pdf", ".txt", ".md", ".mp3", ".m4a", ".wav", ".flac", ".mp4", ".mov", ".m4v", ".mkv" };

 /// <summary>
 /// The match runs until whitespace, an angle bracket or a quote, so trailing punctuation like "."
 /// or ")" stays in the URL.
 /// </summary>
 private static readonly System.Text.RegularExpressions.Regex UrlPattern = new(
  @"https?://[^\s<>""']+", System.Text.RegularExpressions.RegexOptions.IgnoreCase
   | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

 private async Task FakeScan()
 {
  await Delay(1500);
  OnNearby(NearbyNow());
 }

 private sealed record FakePeer(string Name, string Os, bool Reachable, PathKind Path, long BytesPerSecond);

 // A pairing on this machine, run without the Rust core.
 private sealed class FakePairing
 {
  public required string Id;
  public required PairingRole Role;        // we are this role
  public required EntryPath Entry;
  public required TrustedDevice Peer;
  /// <summary>
  /// New pairings start in the Connecting state.
  /// </summary>
  public PairingState State = PairingState.Connecting;
  public string Script = "";
  public string Code = "";
  public bool Approved;                   // this side pressed Pair
  public bool ConfirmedHere;
  public bool Ended;
  public string? RepairOf;
  public bool Guest;
 }

 public sealed record SentText(IReadOnlyList<string> DeviceIds, string Text, TextKind Kind, string JobId);
}
