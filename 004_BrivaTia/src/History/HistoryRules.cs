using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Platform;
using BrivaTia.ViewModels;

namespace BrivaTia.History;

// The History window's pure logic. Nothing in here talks to the screen: filters become a
// query, an entry becomes the words the list shows, and each button is answered from the state
// the daemon already holds.
public static class HistoryRules
{
    internal static Launcher Launcher { get; set; } = Launcher.Shared;
    internal static FileManager Files { get; set; } = FileManager.Shared;

    // Leaves a filter out entirely when it is not in force, rather than sending "any".
    public static HistoryQuery Query(
        string? text,
        TransferDirection? direction,
        string? deviceId,
        bool guestsOnly,
        HistoryCategory? category,
        TransferState? status,
        HistoryPeriod period,
        DateTimeOffset now)
        => new()
        {
            Query = string.IsNullOrWhiteSpace(text) ? null : text.Trim(),
            Direction = direction,
            DeviceId = guestsOnly ? null : deviceId,
            Guest = guestsOnly ? true : null,
            Category = category,
            Status = status,
            Since = Since(period, now),
        };

    // The lower bound of a date range. "Today" is today in the local sense the person reads
    // the clock with, not a rolling twenty-four hours, and not midnight UTC either.
    public static long? Since(HistoryPeriod period, DateTimeOffset now)
        => period switch
        {
            HistoryPeriod.Today => new DateTimeOffset(now.ToLocalTime().Date, now.ToLocalTime().Offset).ToUnixTimeSeconds(),
            HistoryPeriod.Last7Days => now.AddDays(-7).ToUnixTimeSeconds(),
            HistoryPeriod.Last30Days => now.AddDays(-30).ToUnixTimeSeconds(),
            _ => null,
        };

    // The words matched against: the item names, the names they were saved as, the names we
    // sent. Deduplicated only because the same name can come from more than one source and
    // the list does not need to show it twice over.
    public static IEnumerable<string> Names(HistoryEntry entry)
        => entry.Items.Concat(entry.SavedAs)
                      .Concat(entry.SourcePaths.Select(TransferNames.LastPart))
                      .Where(n => n.Length > 0)
                      .Distinct(StringComparer.Ordinal);

    // Opening is offered only where the daemon said it is safe, for the entry and for every
    // file in it.
    public static bool OpensSafely(HistoryEntry entry)
        => entry.OpensSafely && entry.Files.All(f => f.OpensSafely);

    // What to open: only a single file or folder that is still there. Text has no path at all.
    //
    // `Completed` only. A transfer that failed part way through may still keep the files it
    // wrote, and opening one would hand back a truncated screenshot as if it had arrived whole.
    public static string? OpenTarget(HistoryEntry entry)
    {
        // Sent and received files both qualify. Text and links never do, because they have no
        // local path.
        if (entry.Kind != HistoryKind.Files || entry.State != TransferState.Completed) return null;
        // Exactly one local path, or nothing. Several paths would leave no single thing to open,
        // and none leaves nothing at all.
        if (entry.LocalPaths is not { Count: 1 } paths) return null;
        // A single item may be a folder, so both kinds are checked. The check is made at call
        // time, so a row loses Open once its file is moved.
        return File.Exists(paths[0]) || Directory.Exists(paths[0]) ? paths[0] : null;
    }

    // What to reveal: the first local path that is still present. And for what we RECEIVE,
    // failing that, the folder it landed in, if that folder is still there.
    public static string? Showable(HistoryEntry entry)
    {
        if (entry.Kind != HistoryKind.Files) return null;
        foreach (var path in entry.LocalPaths)
        {
            // Paths are tried in list order. A missing first path falls through to the next, so
            // one moved item does not hide the others.
            if (File.Exists(path) || Directory.Exists(path)) return path;
        }
        // Only received entries fall back to the destination folder. Sent ones never do, and an
        // empty destination is skipped.
        if (entry.Direction == TransferDirection.Receive
            && entry.Destination is { Length: > 0 } folder
            && Directory.Exists(folder)) return folder;
        return null;
    }

    // Whether this row is one of our live transfers. For those the daemon tracks a transfer of
    // its own, and that is what Retry and Cancel must act on: starting a new one here would
    // leave the old one standing.
    public static bool InSession(HistoryEntry entry, IBeamService service)
        => entry.Direction == TransferDirection.Send
           && service.Transfers.Any(t => t.TransferId == entry.TransferId && t.State is
               TransferState.AwaitingAcceptance or TransferState.Transferring or TransferState.VerifyingIntegrity);

    // Retry is offered for anything that did not complete and was not a guest's transfer,
    // where the entry can be sent again or the transfer is still live.
    public static bool CanRetry(HistoryEntry entry, IBeamService service)
        => entry.State != TransferState.Completed
           && !entry.Guest
           && (entry.CanRetry || InSession(entry, service));

    // Text and folders have no preview, and nor does anything whose file is gone: that is the
    // truth of the row now, not of when it was written.
    public static string? ThumbnailPath(HistoryEntry? entry)
        => entry is { Verified: true, State: TransferState.Completed, Kind: HistoryKind.Files,
                      Files: [{ IsFolder: false, Exists: true } file] }
            ? file.Path : null;

    // What the row shows as its headline: the excerpt for text, the first name otherwise.
    public static string Title(HistoryEntry entry)
        => entry.Kind switch
        {
            HistoryKind.Text => entry.TextExcerpt is { Length: > 0 } t
                ? Excerpt(t) : Strings.Format("history.text.size", Foundation.Formats.Size(entry.TotalBytes)),
            HistoryKind.Link => entry.TextExcerpt is { Length: > 0 } t ? Excerpt(t) : Strings.Get("history.kind.link"),
            _ => entry.DisplayName is { Length: > 0 } name ? name
                : Strings.Count("transfer.items", Math.Max(1, entry.ItemCount)),
        };

    // Whitespace collapsed and cut: the stored text can be kilobytes of log, and the row is one
    // line of it.
    private static string Excerpt(string text)
    {
        // A null separator splits on every whitespace character, and empty entries drop the runs
        // between them, so "a\n\n  b" becomes "a b". The cast picks the char[] overload.
        var collapsed = string.Join(" ", text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        // The cut is at 80 UTF-16 code units, with no ellipsis. A 200-character line keeps its
        // first 80.
        return collapsed.Length <= 80 ? collapsed : collapsed[..80];
    }

    // The row's second line: direction, the other device, the guest badge, the kind of text,
    // how many items, the size and the date.
    public static string Detail(HistoryEntry entry)
    {
        var parts = new List<string>
        {
            Strings.Get(entry.Direction == TransferDirection.Receive ? "history.filter.received" : "history.filter.sent"),
            Strings.Format(entry.Direction == TransferDirection.Receive ? "transfer.from" : "transfer.to", entry.DeviceName),
        };
        if (entry.Guest) parts.Add(Strings.Get("guest.badge"));

        // True only for text or links that have an excerpt. The title then shows the excerpt, so
        // the kind is named here instead.
        var titleIsExcerpt = entry.Kind != HistoryKind.Files && entry.TextExcerpt is { Length: > 0 };
        if (titleIsExcerpt) parts.Add(Strings.Get(entry.Kind == HistoryKind.Link ? "history.kind.link" : "history.kind.text"));

        if (entry.Kind == HistoryKind.Files)
        {
            // Either count can be the larger, so the larger is used: ItemCount 0 with 3 listed
            // items reads as 3. A single item shows no count.
            var count = Math.Max(entry.ItemCount, entry.Items.Count);
            if (count > 1) parts.Add(Strings.Count("transfer.items", count));
        }

        // A size of zero is left out. Text without an excerpt is also skipped, because its title
        // already carries the size.
        if (entry.TotalBytes > 0 && (entry.Kind == HistoryKind.Files || titleIsExcerpt))
            parts.Add(Foundation.Formats.Size(entry.TotalBytes));

        // The date is always present and always last.
        parts.Add(Foundation.Formats.Date(entry.Ended));
        return string.Join(", ", parts);
    }

    // Where a received transfer landed.
    public static string? Where(HistoryEntry entry)
        => entry.Direction == TransferDirection.Receive && entry.Destination is { Length: > 0 } destination
            ? Strings.Format("history.savedIn", destination)
            : null;

    // What happened, in one place, so the same fact is the same words wherever it is read.
    public static string Status(HistoryEntry entry)
    {
        // Every state other than Completed or Cancelled reads as a failure. It uses the daemon's
        // error text when there is one.
        var parts = new List<string> {
            entry.State switch {
                TransferState.Completed => Strings.Get("history.status.completed"),
                TransferState.Cancelled => Strings.Get("history.status.cancelled"),
                _ => entry.Error is { } e ? ErrorText.For(e, entry.DeviceName) : Strings.Get("history.status.failed"),
            },
        };

        // The receiver asserting its own bytes is exactly what this flag exists to qualify, so
        // it is said beside "Saved", not discovered later by opening a file.
        if (entry.Kind == HistoryKind.Files && entry.Direction == TransferDirection.Receive
            && !entry.Verified && entry.State != TransferState.VerifyingIntegrity)
            parts.Add(Strings.Get("history.notVerified"));

        // Saved but since moved: none of the files is still there.
        if (entry.Kind == HistoryKind.Files && entry.Files.Count > 0 && entry.Files.All(f => !f.Exists))
            parts.Add(Strings.Get("history.file.missing"));

        return string.Join(", ", parts);
    }
}
