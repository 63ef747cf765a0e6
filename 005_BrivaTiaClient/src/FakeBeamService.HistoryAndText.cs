/*
 * Simulates guest sessions, transfer history and text sending for a fake beam service. Every piece
 * of state used here (`_settings`, `_guestSessions`, `_offersWaiting`, `_history`, `_texts`,
 * `_jobPaths`, `_sentTexts`) is touched under the shared `Gate` lock. Events such as
 * `OnHistoryChanged`, `OnOffer`, `Report`, `Attempt` and `Recompute` are raised only after that
 * lock is released. A transfer that reaches a final state feeds `RecordHistory`, which turns it
 * into one history entry. `ListHistoryAsync` prunes by retention, filters and pages those entries,
 * and `RetryHistoryEntryAsync` can re-send a failed file send. Text goes through `Read` for
 * normalising and classification, then `SendTextAsync` creates one transfer per device under a
 * shared job, and `GetTextAsync` later returns the kept message.
 */
using System.Collections.Concurrent;
using System.Text;

namespace BrivaTia.Client;

public sealed partial class FakeBeamService : BeamServiceBase {
    // Marks a guest session as interrupted, open for a resume until the
    // window from the settings has passed.
    public bool SimulateGuestInterrupted(string sessionId) {
        // The resume window is read before the existence check. `ResumeUntil` becomes now plus
        // that many units of `BeamTime`; for example, a window of 120 at time 1000 gives 1120.
        int window;
        lock (Gate) window = _settings.GuestResumeWindowSecs;
        // An unknown session returns false and nothing changes; `UpdateGuest` runs after this lock
        // is released.
        lock (Gate) if (!_guestSessions.ContainsKey(sessionId)) return false;
        UpdateGuest(sessionId, s => s with { State = GuestState.Interrupted,
            ResumeUntil = BeamTime.Now() + window });
        return true;
    }

    /// <summary>
    /// Fakes an incoming offer from a guest session, and only a session whose role is `Guest`
    /// qualifies, otherwise the result is null. It builds a receive transfer awaiting acceptance,
    /// parks it in `_offersWaiting` under the new transfer id, and moves the session to
    /// `Transferring`. Only then does it raise `OnOffer`, recompute, and return the transfer id.
    /// </summary>
    public string? SimulateGuestOffer(string sessionId,
        IReadOnlyList<string>? names = null) {
        GuestSession session;
        // `null!` stands for a missing or non-guest session, and the check right after turns it
        // into a null return.
        lock (Gate) session = _guestSessions.TryGetValue(sessionId, out var s)
            && s.Role == GuestRole.Guest ? s : null!;
        if (session is null) return null;
        // With no names given, a single default file name is offered. An empty list gives counts
        // of zero.
        names ??= ["Holiday.jpg"];
        // Items keeps at most 20 names while the counts carry the full number, so 25 names give 20
        // Items and an `ItemCount` of 25. The answer deadline is 300 after now.
        var t = new TransferInfo { TransferId = NewHexId(), Direction = TransferDirection.Receive,
            DeviceId = session.DeviceId, DeviceName = session.Name, Guest = true, GuestSessionId = sessionId,
            State = TransferState.AwaitingAcceptance, EntryCount = names.Count, FileCount = names.Count,
            TotalBytes = 0x20_0000, Path = PathKind.Lan, StartedAt = BeamTime.Now(),
            Items = [.. names.Take(20)], ItemCount = names.Count,
            AskReason = AskReason.Guest, AnswerBy = BeamTime.Now() + 300 };
        // The top-level list is capped at the first five names.
        var offer = new TransferOffer { Transfer = t, TopLevel = [.. names.Take(5)], AutoAccepted = false };
        // The offer is in the waiting map before `OnOffer` fires and before `Recompute` runs.
        lock (Gate) _offersWaiting[t.TransferId] = offer;
        UpdateGuest(sessionId, s => s with { State = GuestState.Transferring });
        OnOffer(offer);
        Recompute();
        return t.TransferId;
    }

    // A simulator stand-in for the other end cancelling a transfer that is
    // not final yet. A transfer tied to a guest session returns that session
    // to ready.
    public bool SimulatePeerCancel(string transferId) {
        // Searches a snapshot of `Transfers`. A final transfer or an unknown id yields false.
        var t = Transfers.FirstOrDefault(x => x.TransferId == transferId && !x.IsFinal);
        if (t is null) return false;
        // Ends the transfer as cancelled with the `cancelled_by_peer` error, attributed to the
        // peer.
        EndTransfer(transferId, TransferState.Cancelled,
            new BeamError("cancelled_by_peer", "the other device cancelled"), Actor.Peer);
        // `t` was captured before ending, so its guest session id is still at hand for resetting
        // the session.
        if (t.GuestSessionId is { } sid)
            UpdateGuest(sid, s => s with { State = GuestState.Ready });
        return true;
    }

    /// <summary>
    /// Reports what quitting would disturb. `WouldInterrupt` is true when there is any active
    /// transfer, waiting offer or guest session. Queued sends (waiting for a device or paused) are
    /// counted but do not set it, and `QueuePersisted` is always true here.
    /// </summary>
    public override Task<QuitCheck> PrepareQuitAsync(CancellationToken ct = default) {
        EnsureReady();
        // One snapshot serves both the active and the queued counts, so they describe the same
        // moment.
        IReadOnlyList<TransferInfo> all = Transfers;
        var active = all.Where(t => t.State is TransferState.Transferring
            or TransferState.VerifyingIntegrity or TransferState.PreparingClipboard).ToArray();
        int offersWaiting, guestSessions;
        lock (Gate) { offersWaiting = _offersWaiting.Count; guestSessions = _guestSessions.Count; }
        // The state pattern binds to `is` first, so both states count only when the direction is
        // `Send`.
        int queued = all.Count(t => t.State is TransferState.WaitingForDevice or TransferState.Paused
            && t.Direction == TransferDirection.Send);
        return Task.FromResult(new QuitCheck {
            WouldInterrupt = active.Length > 0 || offersWaiting > 0 || guestSessions > 0,
            ActiveTransfers = active, Queued = queued,
            OffersWaiting = offersWaiting, GuestSessions = guestSessions, QueuePersisted = true,
        });
    }

    // The category of a file by name: images, documents, audio, video,
    // folders — the rest „other files".
    private static HistoryCategory CategoryOf(string name, bool folder) {
        // The folder flag wins over any extension in the name.
        if (folder) return HistoryCategory.Folders;
        // The extension is lowercased, so ".HEIC" maps to `Images`. A name without an extension,
        // or with an unlisted one, falls to `OtherFiles`.
        return Path.GetExtension(name).ToLowerInvariant() switch {
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".heic" or ".webp"
                or ".bmp" or ".tif" or ".tiff" => HistoryCategory.Images,
            ".pdf" or ".txt" or ".md" or ".docx" or ".doc" or ".xlsx" or ".pptx" or ".odt" or ".rtf"
                => HistoryCategory.Documents,
            ".mp3" or ".m4a" or ".wav" or ".flac" => HistoryCategory.Audio,
            ".mp4" or ".mov" or ".m4v" or ".mkv" => HistoryCategory.Video,
            _ => HistoryCategory.OtherFiles,
        };
    }

    // A folder counts as safe; a file by its extension.
    private static bool OpensSafely(string name, bool folder) =>
        folder || SafeExtensions.Contains(Path.GetExtension(name));

    /// <summary>
    /// Prunes expired entries first, then sorts newest first, filters and returns one page. `Total`
    /// and `Matched` are computed before paging.
    /// </summary>
    public override Task<HistoryPage> ListHistoryAsync(HistoryQuery query,
        CancellationToken ct = default) {
        EnsureReady();
        PruneHistory();
        List<HistoryEntry> all;
        // The list is copied under the lock so that filtering and paging run unlocked.
        lock (Gate) all = [.. _history.OrderByDescending(e => e.EndedAt)];

        // A blank query after trimming matches everything. Otherwise it searches item names, saved
        // names and the device name, case-insensitively in the current culture.
        string? q = query.Query?.Trim();
        // Each optional filter reads "(set and mismatching) is false", so an unset filter passes.
        // `Since` and `Until` are inclusive, so `Since` = 100 keeps an entry that ended at 100.
        var filtered = all.Where(e =>
            (string.IsNullOrEmpty(q) || e.Items.Concat(e.SavedAs).Append(e.DeviceName)
                .Any(n => n.Contains(q, StringComparison.CurrentCultureIgnoreCase))) &&
            (query.Direction is { } d && d != e.Direction) is false &&
            (query.DeviceId is null || e.DeviceId == query.DeviceId) &&
            (query.Status is { } s && s != e.State) is false &&
            (query.Category is { } c && c != e.Category) is false &&
            (query.Guest is { } guest && guest != e.Guest) is false &&
            (query.Since is { } since && e.EndedAt < since) is false &&
            (query.Until is { } until && e.EndedAt > until) is false
        ).ToList();
        // The limit defaults to 100 and is clamped to 1..500, so 0 becomes 1 and 900 becomes 500.
        // A negative offset becomes 0.
        int limit = Math.Clamp(query.Limit ?? 100, 1, 500);
        var page = filtered.Skip(Math.Max(0, query.Offset ?? 0)).Take(limit).ToArray();
        // `Total` is the whole pruned history, while `Matched` counts filtered entries before
        // `Skip`/`Take`.
        NoteHistoryTotal(all.Count);
        return Task.FromResult(new HistoryPage { Entries = page, Total = all.Count,
            Matched = filtered.Count });
    }

    /// <summary>
    /// An unknown id throws `not_found`. The change notification fires only after a real removal.
    /// </summary>
    public override Task RemoveHistoryEntryAsync(string entryId, CancellationToken ct = default) {
        EnsureReady();
        int after;
        lock (Gate) {
            // `RemoveAll` drops every entry sharing the id, not just the first.
            if (_history.RemoveAll(e => e.EntryId == entryId) == 0)
                throw new BeamException("not_found", "no history entry " + entryId);
            after = _history.Count;
        }
        OnHistoryChanged(after);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns how many entries were dropped; an already empty history raises no notification.
    /// </summary>
    public override Task<int> ClearHistoryAsync(CancellationToken ct = default) {
        EnsureReady();
        int removed;
        lock (Gate) { removed = _history.Count; _history.Clear(); }
        if (removed > 0) OnHistoryChanged(0);
        return Task.FromResult(removed);
    }

    /// <summary>
    /// Checks in order that the entry exists, is a sent, non-text, non-guest transfer with source
    /// paths, that its device is still in `_devices`, and that every path exists. Only then does it
    /// start a new send to that one device via `SendToAsync` and return its result.
    /// </summary>
    public override Task<SendResult> RetryHistoryEntryAsync(string entryId, CancellationToken ct = default) {
        EnsureReady();
        HistoryEntry entry;
        lock (Gate) entry = _history.FirstOrDefault(e => e.EntryId == entryId)
            ?? throw new BeamException("not_found", "no history entry " + entryId);
        if (entry.Direction != TransferDirection.Send || entry.ContentKind == TransferKind.Text
            || entry.Guest || entry.SourcePaths.Count == 0)
            throw Invalid("only a sent file transfer can be tried again");
        bool known;
        lock (Gate) known = _devices.Any(d => d.DeviceId == entry.DeviceId);
        if (!known) throw NotFound("the device is not trusted any more");
        // A path containing "brivatia-fake" is never reported as missing, so the seeded video under
        // the temp folder can be retried without a real file.
        var gone = entry.SourcePaths.FirstOrDefault(p => !File.Exists(p) && !Directory.Exists(p)
            && !p.Contains("brivatia-fake", StringComparison.Ordinal));
        // The first missing path found is attached to the `source_missing` error.
        if (gone is not null) throw new BeamException(new BeamError("source_missing",
            "a source is gone") { Path = gone });
        return SendToAsync([entry.DeviceId], entry.SourcePaths, true, ct);
    }

    /// <summary>
    /// Inserts or replaces a history entry by `EntryId` and returns the stored form, or null when
    /// retention is "off". Missing ids, end times and categories are filled in first.
    /// </summary>
    public HistoryEntry? SimulateHistory(HistoryEntry entry) {
        int total;
        lock (Gate) {
            if (_settings.HistoryRetention == "off") return null;
            // An empty id gets a fresh hex id, and an `EndedAt` of zero becomes now.
            if (entry.EntryId.Length == 0) entry = entry with { EntryId = NewHexId() };
            if (entry.EndedAt == 0) entry = entry with { EndedAt = BeamTime.Now() };
            // Text and link entries are forced to text content with the `Text` or `Links`
            // category. Any other entry keeps its category unless it is the zero value, in which
            // case it is derived from its items.
            if (entry.Kind is HistoryKind.Text or HistoryKind.Link)
                entry = entry with { ContentKind = TransferKind.Text,
                    Category = entry.Kind == HistoryKind.Link ? HistoryCategory.Links : HistoryCategory.Text };
            else if (entry.Category == 0) entry = entry with {
                    Category = CategoryOfItems(entry.Items, entry.FileCount) };
            // Removing by id before adding keeps exactly one entry per id.
            _history.RemoveAll(e => e.EntryId == entry.EntryId);
            _history.Add(entry);
            total = _history.Count;
        }
        OnHistoryChanged(total);
        return entry;
    }

    // The category of a set of item names: one category covers them all,
    // otherwise the others.
    private static HistoryCategory CategoryOfItems(IReadOnlyList<string> items, int fileCount) {
        // No items at all counts as other files.
        if (items.Count == 0) return HistoryCategory.OtherFiles;
        // A name without an extension counts as a folder only when `fileCount` exceeds the item
        // count. So ["a.jpg", "b.png"] gives `Images`, while ["a.jpg", "notes.pdf"] mixes
        // categories and gives `OtherFiles`.
        var cats = items.Select(n => CategoryOf(n,
            folder: !Path.HasExtension(n) && fileCount > items.Count)).Distinct().ToList();
        return cats.Count == 1 ? cats[0] : HistoryCategory.OtherFiles;
    }

    // One finished transfer -> one history entry, replacing same-id. Failed and
    // cancelled transfers included.
    private void RecordHistory(TransferInfo t, TransferState? before) {
        // Only the first settlement of a state, and only for final ones.
        if (!t.IsFinal || before == t.State) return;
        int total;
        lock (Gate) {
            // With retention "off" nothing is recorded and no notification is raised.
            if (_settings.HistoryRetention == "off") return;
            // What a re-send could name: for a sent file transfer, the
            // original paths.
            IReadOnlyList<string> sourcePaths = t.Direction == TransferDirection.Send
                && t.Kind == TransferKind.Files && !t.Guest && t.JobId is { } j
                && _jobPaths.TryGetValue(j, out var job) ? job.Paths : [];
            // Item names fall back from `Items` to `TopLevelNames` to `SavedAs`, taking the first
            // non-empty one.
            var items = t.Items.Count > 0 ? t.Items
                : t.TopLevelNames.Count > 0 ? t.TopLevelNames : t.SavedAs;
            // Reusing an existing entry's `EntryId` keeps the id stable when the same transfer is
            // recorded again.
            var existing = _history.FirstOrDefault(e => e.TransferId == t.TransferId);
            // The files a receive saved.
            var isText = t.Kind == TransferKind.Text;
            // A text counts as a link only when its kept message was classified as `Link`.
            var isLink = isText && _texts.TryGetValue(t.TransferId, out var tm) && tm.Kind == TextKind.Link;
            // Only a received, non-text transfer with a destination lists saved files. Sends and
            // texts get none, and `Exists` starts false.
            string? dir = t.Direction == TransferDirection.Receive && t.Destination is not null && !isText ? t.Destination : null;
            var files = dir is null ? Array.Empty<HistoryFile>() : t.SavedAs.Select(n => new HistoryFile {
                Name = n, Path = Path.Combine(dir, n),
                IsFolder = !Path.HasExtension(n) && t.FileCount > t.SavedAs.Count,
                Category = CategoryOf(n, false), OpensSafely = OpensSafely(n, false), Exists = false }).ToArray();
            // The excerpt only when the setting asks for it.
            string? excerpt = isText && _settings.HistoryTextExcerpt
                && _texts.TryGetValue(t.TransferId, out var message)
                ? message.Text.Length > 80 ? message.Text[..80] : message.Text : null;
            // Replacing by `TransferId` keeps one entry per transfer. `DirectUnavailable` is
            // recorded as `Failed`, and completed receives count as verified. `CanRetry` needs
            // source paths and a state other than `Completed`, and `OpensSafely` needs at least
            // one file. Text entries hold one item with no names or destination, and the excerpt
            // is cut to 80 characters.
            _history.RemoveAll(e => e.TransferId == t.TransferId);
            _history.Add(new HistoryEntry {
                EntryId = existing?.EntryId ?? NewHexId(),
                TransferId = t.TransferId, JobId = t.JobId,
                Direction = t.Direction,
                ContentKind = t.Kind,
                Category = isText ? (isLink ? HistoryCategory.Links : HistoryCategory.Text)
                    : CategoryOfItems(items, t.FileCount),
                Origin = t.Origin,
                Guest = t.Guest, By = t.By,
                DeviceId = t.DeviceId, DeviceName = t.DeviceName,
                State = t.State == TransferState.DirectUnavailable
                    ? TransferState.Failed : t.State,
                Error = t.Error,
                Items = isText ? [] : [.. items.Take(20)],
                ItemCount = isText ? 1 : Math.Max(items.Count, t.ItemCount),
                EntryCount = t.EntryCount, FileCount = t.FileCount, TotalBytes = t.TotalBytes,
                StartedAt = t.StartedAt, EndedAt = BeamTime.Now(),
                Destination = isText ? null : t.Destination, SavedAs = t.SavedAs, Files = files,
                SourcePaths = sourcePaths,
                Verified = t.Verified || (t.State == TransferState.Completed && t.Direction == TransferDirection.Receive),
                OpensSafely = files.Length > 0 && files.All(f => f.OpensSafely),
                CanRetry = sourcePaths.Count > 0 && t.State != TransferState.Completed,
                TextExcerpt = excerpt });
            total = _history.Count;
        }
        // The notification carries the new count and runs outside the lock.
        OnHistoryChanged(total);
    }

    // Drop entries older than the retention setting at a read.
    private void PruneHistory() {
        int removed, total;
        lock (Gate) {
            // A null keep span means unlimited retention, so nothing is pruned.
            var keep = HistoryRetention.Keep(_settings.HistoryRetention);
            if (keep is null) return;
            // The cutoff is now minus the span in seconds: keeping 7 days at now = 1,000,000 gives
            // 395,200, and entries ended earlier are dropped.
            var oldest = BeamTime.Now() - (long)keep.Value.TotalSeconds;
            // A zero span clears the whole history.
            removed = keep.Value == TimeSpan.Zero
                ? _history.RemoveAll(_ => true)
                : _history.RemoveAll(e => e.EndedAt < oldest);
            total = _history.Count;
        }
        // The event fires only when something was actually dropped.
        if (removed > 0) OnHistoryChanged(total);
    }

    // A believable backlog of mixed content types from three of the trusted
    // devices.
    private void SeedHistory(long now) {
        // Seeding needs at least four devices and uses the first, second and fourth.
        if (_devices.Count < 4) return;
        var first = _devices[0]; var second = _devices[1]; var fourth = _devices[3];
        var downloads = _settings.DownloadDir;
        // With no download directory set, file paths are just the bare names.
        string In(string name) => Path.Combine(downloads ?? "", name);
        // Only PDF and HEIC names are seeded, so the media type picks between those two.
        HistoryFile File(string name) => new() { Name = name,
            Path = In(name), Category = CategoryOf(name, false),
            OpensSafely = OpensSafely(name, false), MediaType = name.EndsWith(".pdf",
                StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "image/heic" };
        // The entries end between about two hours and five days before `now`, and they are added
        // directly without a change notification. The failed video send carries a `JobId` and
        // `SourcePaths`, so `RetryHistoryEntryAsync` accepts it.
        var video = Path.Combine(Path.GetTempPath(), "brivatia-fake", "Interview.mp4");
        _history.AddRange([
            new HistoryEntry { EntryId = NewHexId(), TransferId = NewHexId(),
                Direction = TransferDirection.Receive, DeviceId = second.DeviceId,
                DeviceName = second.DisplayName, Category = HistoryCategory.Images, State = TransferState.Completed,
                Items = ["IMG_4127.HEIC", "IMG_4128.HEIC"], ItemCount = 2, FileCount = 2, TotalBytes = 6_291_456,
                StartedAt = now - 7200, EndedAt = now - 7180, Destination = downloads,
                SavedAs = ["IMG_4127.HEIC", "IMG_4128.HEIC"],
                Files = [File("IMG_4127.HEIC"), File("IMG_4128.HEIC")],
                Verified = true, OpensSafely = true },
            new HistoryEntry { EntryId = NewHexId(), TransferId = NewHexId(),
                Direction = TransferDirection.Receive, DeviceId = first.DeviceId,
                DeviceName = first.DisplayName, Category = HistoryCategory.Documents, State = TransferState.Completed,
                Items = ["Quarterly report.pdf"], ItemCount = 1, FileCount = 1,
                TotalBytes = 1_887_436, StartedAt = now - 2 * 86_400,
                EndedAt = now - 2 * 86_400 + 4, Destination = downloads,
                SavedAs = ["Quarterly report.pdf"], Files = [File("Quarterly report.pdf")],
                Verified = true, OpensSafely = true },
            new HistoryEntry { EntryId = NewHexId(), TransferId = NewHexId(),
                JobId = NewHexId(), Direction = TransferDirection.Send,
                DeviceId = fourth.DeviceId, DeviceName = fourth.DisplayName,
                Category = HistoryCategory.Video, State = TransferState.Failed,
                Error = new BeamError("connection_lost", "the connection was lost"),
                Items = ["Interview.mp4"], ItemCount = 1, FileCount = 1, TotalBytes = 734_003_200,
                StartedAt = now - 3 * 86_400, EndedAt = now - 3 * 86_400 + 95,
                SourcePaths = [video], CanRetry = true },
            new HistoryEntry { EntryId = NewHexId(), TransferId = NewHexId(),
                Direction = TransferDirection.Receive, ContentKind = TransferKind.Text, Category = HistoryCategory.Links,
                DeviceId = second.DeviceId, DeviceName = second.DisplayName, State = TransferState.Completed,
                ItemCount = 1, TotalBytes = 23, StartedAt = now - 4 * 86_400,
                EndedAt = now - 4 * 86_400, Verified = true },
            new HistoryEntry { EntryId = NewHexId(), TransferId = NewHexId(),
                Direction = TransferDirection.Send, ContentKind = TransferKind.Text, Category = HistoryCategory.Text,
                DeviceId = first.DeviceId, DeviceName = first.DisplayName, State = TransferState.Completed,
                ItemCount = 1, TotalBytes = 212, StartedAt = now - 5 * 86_400,
                EndedAt = now - 5 * 86_400 },
        ]);
    }

    // One record per text send, with all its devices.
    public IReadOnlyList<SentText> SentTexts { get { lock (Gate) return [.. _sentTexts]; } }

    /// <summary>
    /// Strips control characters other than tab, LF and CR, and counts how many were removed. It
    /// collects up to 20 distinct URLs with trailing punctuation trimmed, then measures the text as
    /// UTF-8 bytes, runes (a surrogate pair counts once) and '\n'-separated lines. The text is a
    /// `Link` only when its trimmed form is exactly one URL that parses as an absolute URI.
    /// </summary>
    private static TextPreview Read(string text) {
        int removed = text.Count(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r'));
        var normalised = removed == 0 ? text
            : new string(text.Where(c => !char.IsControl(c) || c is '\t' or '\n' or '\r').ToArray());
        var urls = UrlPattern.Matches(normalised).Select(m =>
            m.Value.TrimEnd('.', ',', ')', ';')).Distinct().Take(20).ToArray();
        var trimmed = normalised.Trim();
        // Size and the too-large check use the normalised text; "a\n" counts as two lines.
        var bytes = Encoding.UTF8.GetByteCount(normalised);
        return new TextPreview {
            Bytes = bytes,
            Characters = normalised.EnumerateRunes().Count(),
            Lines = normalised.Length == 0 ? 0 : normalised.Split('\n').Length,
            Content = urls.Length == 1 && trimmed == urls[0] && Uri.TryCreate(trimmed, UriKind.Absolute,
                out _) ? TextKind.Link : TextKind.Text,
            Urls = urls, LimitBytes = TextLimits.MaxBytes,
            TooLarge = bytes > TextLimits.MaxBytes,
            RemovedControlCharacters = removed,
        };
    }

    /// <summary>
    /// Only measures the text and stores nothing.
    /// </summary>
    public override Task<TextPreview> PreviewTextAsync(string text, CancellationToken ct = default) {
        EnsureReady();
        return Task.FromResult(Read(text));
    }

    public override Task<SendResult> SendTextAsync(IReadOnlyList<string> deviceIds,
        string text, TextKind? hint = null, bool fromClipboard = false,
        CancellationToken ct = default) {
        EnsureReady();
        // Duplicate device ids collapse, so each device gets one transfer.
        var ids = deviceIds.Distinct().ToArray();
        if (ids.Length == 0) throw Invalid("no device given");
        var p = Read(text);
        // Empty or whitespace-only text is rejected even when the preview counted characters.
        if (p.Characters == 0 || string.IsNullOrWhiteSpace(text))
            throw Invalid("nothing to send");
        if (p.TooLarge) throw new BeamException("too_large",
            "the text is longer than 256 KiB: send it as a file");
        // Checks every id before creating anything, so an unknown device fails the whole call with
        // no partial send.
        foreach (var id in ids) _ = Device(id); // one clear not_found for all
        // All per-device transfers share this job id.
        var jobId = NewHexId();
        var transferIds = new List<string>();
        foreach (var id in ids) {
            var device = Device(id);
            var t = new TransferInfo {
                TransferId = NewHexId(), Direction = TransferDirection.Send, DeviceId = id,
                DeviceName = device.DisplayName, Kind = TransferKind.Text,
                Origin = fromClipboard ? TransferOrigin.Clipboard : null,
                State = TransferState.Connecting, EntryCount = 1, FileCount = 0,
                TotalBytes = p.Bytes, StartedAt = BeamTime.Now(), JobId = jobId, Attempts = 1,
            };
            // The content is kept in memory with the transfer.
            lock (Gate) {
                // The original text is kept, not the normalised one, alongside the preview's
                // counts and kind.
                _texts[t.TransferId] = new TextMessage { Transfer = t, Text = text,
                    Characters = p.Characters, Lines = p.Lines, Kind = p.Content, SenderHint = hint,
                    Urls = p.Urls };
                // The job is registered once with no paths; `RecordHistory` gives text sends no
                // source paths anyway.
                _jobPaths.TryAdd(jobId, ([], BeamTime.Now()));
            }
            transferIds.Add(t.TransferId);
            // Each transfer is reported before its first attempt starts.
            Report(t);
            Attempt(t, 0);
        }
        // A caller's hint overrides the detected kind in the sent-text record.
        lock (Gate) _sentTexts.Add(new SentText(ids, text, hint ?? p.Content, jobId));
        Recompute();
        // `TransferId` is the first device's transfer, and all of them are in `TransferIds`.
        return Task.FromResult(new SendResult { TransferId = transferIds[0], TransferIds = transferIds, JobId = jobId });
    }

    /// <summary>
    /// Throws `not_found` once the text is no longer kept. Otherwise it returns a copy carrying the
    /// latest transfer snapshot, falling back to the stored one.
    /// </summary>
    public override Task<TextMessage> GetTextAsync(string transferId, CancellationToken ct = default) {
        EnsureReady();
        lock (Gate) {
            if (!_texts.TryGetValue(transferId, out var m))
                throw NotFound("the text is not kept any more");
            // The freshest snapshot of the transfer.
            return Task.FromResult(m with { Transfer = Transfers.FirstOrDefault(t => t.TransferId == transferId)
                ?? m.Transfer });
        }
    }
}
