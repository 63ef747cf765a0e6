/*
 * Turns the client's transfer records and queue jobs into four display lists. Update merges job
 * destinations that have no transfer record yet, builds a row for each record that maps to a list,
 * orders the rows newest first and hands each list its share. It also rebuilds the per-job
 * summaries and raises IsEmpty. The static helpers build each row's name, detail and state text
 * from one record. A static dictionary shared by every instance holds resume baselines: Note must
 * see each record for ResumedMoving to notice progress beyond the baseline.
 */
using System.Collections.Concurrent;
using System.Globalization;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;

namespace BrivaTia.ViewModels;

public sealed class TransfersViewModel : ObservableObject
{
    public TransferListViewModel Active { get; } = new(TransferList.Active);
    public TransferListViewModel Queued { get; } = new(TransferList.Queued);
    public TransferListViewModel Completed { get; } = new(TransferList.Completed);
    public TransferListViewModel NeedsAttention { get; } = new(TransferList.NeedsAttention);

    public IReadOnlyList<TransferListViewModel> Lists =>
        [Active, Queued, Completed, NeedsAttention];

    /// <summary>
    /// Relies on the TransferList values matching the order of Lists: Active, Queued, Completed,
    /// NeedsAttention as 0 to 3.
    /// </summary>
    public TransferListViewModel this[TransferList kind] => Lists[(int)kind];
    public bool IsEmpty => Lists.All(list => list.Count == 0);

    /// <summary>
    /// Replaced as a whole on each Update, so Job only sees jobs from the latest call.
    /// </summary>
    private Dictionary<string, JobSummary> _jobs = [];

    // Highest byte count seen for a transfer since it entered the resuming state.
    private static readonly ConcurrentDictionary<string, long> ResumingFrom = new();

    /// <summary>
    /// A null id and an unknown id both give null.
    /// </summary>
    public JobSummary? Job(string? jobId) =>
        jobId is not null && _jobs.TryGetValue(jobId, out var job) ? job : null;

    internal void Update(IReadOnlyList<TransferInfo> transfers, IReadOnlyList<QueueJob>? jobs = null)
    {
        // Queued destinations that have no record yet are merged in first, so they get rows and
        // count in the job summaries.
        var all = WithQueue(transfers, jobs ?? []);
        // Records whose state maps to no list get a null row, which OfType drops. The sort is
        // stable, so rows with equal StartedAt keep their input order.
        var rows = all
            .Select(t => ListOf(t) is { } list ? Row(t, list) : null)
            .OfType<TransferItem>()
            .OrderByDescending(row => row.StartedAt)
            .ToList();

        // Each summary holds the job id, the number of transfers, how many completed, how many are
        // not final, and whether any completed or moved bytes. For example, three transfers with
        // one Completed and the rest at zero bytes and not final give (id, 3, 1, 2, true).
        _jobs = all
            .Where(t => t.JobId is not null)
            .GroupBy(t => t.JobId!)
            .ToDictionary(g => g.Key, g => new JobSummary(
                g.Key,
                g.Count(),
                g.Count(t => t.State == TransferState.Completed),
                g.Count(t => !t.IsFinal),
                g.Any(t => t.State == TransferState.Completed || t.BytesDone > 0)));

        foreach (var list in Lists)
        {
            // Each list receives only its own rows, still newest first.
            list.Update([.. rows.Where(row => row.List == list.Kind)]);
        }
        // IsEmpty is computed from the list counts, so it has to be raised by hand after the lists
        // change.
        Raise(nameof(IsEmpty));
    }

    // Adds the destinations of queued jobs that have no transfer record yet,
    // and fills in names missing from a transfer from its job.
    public static IReadOnlyList<TransferInfo> WithQueue(IReadOnlyList<TransferInfo> transfers, IReadOnlyList<QueueJob> jobs)
    {
        // With no jobs, the input list itself is returned unchanged.
        if (jobs.Count == 0)
        {
            return transfers;
        }

        // Ordinal ids of records already present. A destination id seen in an earlier job is also
        // skipped, so the first job listing it wins.
        var known = transfers.Select(t => t.TransferId).ToHashSet(StringComparer.Ordinal);
        // Jobs with an empty id are left out, and for a repeated job id only the first job counts.
        var byJob = jobs.Where(j => j.JobId.Length > 0).GroupBy(j => j.JobId).ToDictionary(g => g.Key, g => g.First());
        // Names are borrowed only when the transfer has none and its job has some.
        var output = transfers
            .Select(t => t.TopLevelNames.Count == 0 && t.JobId is { } i && byJob.TryGetValue(i, out var job) && job.TopLevelNames.Count > 0
                ? t with {TopLevelNames = job.TopLevelNames}
                : t)
            .ToList();
        foreach (var job in jobs)
        {
            foreach (var destination in job.Destinations)
            {
                // Add returns false for an id already known, so existing records are never
                // duplicated.
                if (known.Add(destination.TransferId))
                {
                    // Each empty or zero field falls back to the job's value. For example,
                    // TotalBytes 0 with a job TotalBytes of 5000 gives 5000. A zero StartedAt
                    // takes the job's CreatedAt, so the row still sorts by age.
                    output.Add(destination with
                    {
                        JobId = destination.JobId ?? job.JobId,
                        TopLevelNames = destination.TopLevelNames.Count > 0
                            ? destination.TopLevelNames
                            : job.TopLevelNames,
                        EntryCount = destination.EntryCount > 0 ? destination.EntryCount : job.EntryCount,
                        TotalBytes = destination.TotalBytes > 0 ? destination.TotalBytes : job.TotalBytes,
                        StartedAt = destination.StartedAt > 0 ? destination.StartedAt : job.CreatedAt
                    });
                }
            }
        }

        return output;
    }

    // Which list a state belongs in.
    public static TransferList? ListOf(TransferState state) => state switch
    {
        TransferState.Connecting or TransferState.AwaitingAcceptance or TransferState.Transferring
            or TransferState.Paused or TransferState.Resuming
            or TransferState.VerifyingIntegrity => TransferList.Active,
        TransferState.WaitingForDevice or TransferState.CheckingAvailability or TransferState.DirectUnavailable => TransferList.Queued,
        TransferState.Completed or TransferState.Cancelled => TransferList.Completed,
        TransferState.NeedsAttention or TransferState.Failed => TransferList.NeedsAttention,
        _ => null
    };

    // A declined offer or one nobody answered here belongs with the finished ones.
    public static TransferList? ListOf(TransferInfo t) =>
        EndedHere(t) ? TransferList.Completed : ListOf(t.State);

    /// <summary>
    /// Declined by the local actor, or declined on a received transfer whose actor is missing or
    /// unknown.
    /// </summary>
    public static bool DeclinedHere(TransferInfo t) =>
        t.State == TransferState.Failed
        && t.Error?.Code == "declined"
        && (t.By == Actor.Local
            || (t.By is null or Actor.Unknown && t.Direction == TransferDirection.Receive));

    /// <summary>
    /// Every other declined failure counts as declined by the peer, such as a sent transfer with an
    /// unknown actor.
    /// </summary>
    public static bool DeclinedThere(TransferInfo t) =>
        t.State == TransferState.Failed
        && t.Error?.Code == "declined"
        && !DeclinedHere(t);

    // Receive-side only.
    public static bool TimedOutHere(TransferInfo t) =>
        t.Direction == TransferDirection.Receive
        && t.State == TransferState.Failed
        && t.Error?.Code == "timeout";

    /// <summary>
    /// These failures go to the completed list rather than needs-attention; see ListOf.
    /// </summary>
    public static bool EndedHere(TransferInfo t) => DeclinedHere(t) || TimedOutHere(t);

    public static bool PausedByPeer(TransferInfo t) =>
        t.State == TransferState.Paused && t.By == Actor.Peer;

    // Remembers the byte count a transfer had when it was first seen resuming,
    // so that movement past it can be told apart from a stale figure.
    public static void Note(TransferInfo t)
    {
        if (t.State == TransferState.Resuming)
        {
            // TryAdd keeps the first baseline, so later resuming reports never raise it. The
            // baseline is the larger of BytesDone and ResumedBytes.
            ResumingFrom.TryAdd(t.TransferId, Math.Max(t.BytesDone, t.ResumedBytes));
        }
        else
        {
            // Leaving the resuming state drops the baseline, so the next resume starts with a
            // fresh one.
            ResumingFrom.TryRemove(t.TransferId, out _);
        }
    }

    /// <summary>
    /// A reported speed is enough. Otherwise bytes must pass the baseline: a baseline of 4000 and a
    /// current 4096 gives true. Without a baseline, only speed counts.
    /// </summary>
    public static bool ResumedMoving(TransferInfo t) =>
        t.State == TransferState.Resuming
        && (t.SpeedBps > 0 || (ResumingFrom.TryGetValue(t.TransferId, out var from)
                && Math.Max(t.BytesDone, t.ResumedBytes) > from));

    /// <summary>
    /// The detail line reads "from" or "to" the device depending on direction, with the guest badge
    /// appended. A progress bar shows only for active rows that are transferring, paused or
    /// resuming.
    /// </summary>
    internal static TransferItem Row(TransferInfo t, TransferList list)
    {
        var declined = DeclinedHere(t);
        var paused = PausedByPeer(t);
        return new TransferItem(
            t.TransferId,
            list,
            t.Direction,
            Name(t),
            Strings.Format(t.Direction == TransferDirection.Receive ? "transfer.from" : "transfer.to", t.DeviceName)
                + (t.Guest ? ", " + Strings.Get("guest.badge") : ""),
            StateText(t),
            Fraction(t),
            ShowsProgress: list == TransferList.Active
                && t.State is TransferState.Transferring or TransferState.Paused or TransferState.Resuming,
            t.StartedAt,
            t.State,
            t.Error?.Code)
        {
            JobId = t.JobId,
            DeviceName = t.DeviceName,
            BytesDone = t.BytesDone,
            DeclinedHere = declined,
            PausedByPeer = paused,
            Ended = t.IsFinal,
            Kind = t.Kind,
            Guest = t.Guest
        };
    }

    /// <summary>
    /// Uses the larger of BytesDone and ResumedBytes. For example, 750 of 1000 gives 0.75; anything
    /// over the total clamps to 1, and an unknown total of 0 gives 0.
    /// </summary>
    public static double Fraction(TransferInfo t) => t.TotalBytes > 0
        ? Math.Clamp((double)Math.Max(t.BytesDone, t.ResumedBytes) / t.TotalBytes, 0, 1)
        : 0;

    /// <summary>
    /// Text shows its size. Otherwise a non-blank Name wins. Failing that, names come from
    /// TopLevelNames, Items or SavedAs, and the total is the largest of their count, EntryCount and
    /// ItemCount. For names [a.txt] with EntryCount 4, the total is 4 and the row reads a.txt plus
    /// 3 more. With a total of 1, it falls through to DisplayName or an item count.
    /// </summary>
    public static string Name(TransferInfo t) =>
        t.Kind == TransferKind.Text
            ? Strings.Format("history.text.size", Formats.Size(t.TotalBytes))
            : !string.IsNullOrWhiteSpace(t.Name)
                ? t.Name
                : (t.TopLevelNames.Count > 0 ? t.TopLevelNames
                    : t.Items.Count > 0 ? t.Items
                    : t.SavedAs) is var names
                  && Math.Max(names.Count, Math.Max(t.EntryCount, t.ItemCount)) is var total
                  && names.Count > 0 && total > 1
                    ? Strings.Count("transfer.nameMore", total - 1, names[0])
                    : t.DisplayName.Length > 0
                        ? t.DisplayName
                        : Strings.Count("transfer.items", Math.Max(t.EntryCount, t.FileCount));

    /// <summary>
    /// Swaps the {0} and {1} placeholders through {2} as a temporary: "{0} and {1} more" becomes
    /// "{1} and {0} more". This assumes the template contains no {2}.
    /// </summary>
    public static string MoreFormat() =>
        Strings.Get("transfer.nameMore").Replace("{0}", "{2}").Replace("{1}", "{0}").Replace("{2}", "{1}");

    public static string StateText(TransferInfo t)
    {
        // The order of the cases matters. A timeout carrying a next attempt time, and a text rate
        // limit, must be matched before the plain waiting text. Failed checks time-out here, then
        // declined here, then declined there. Every other state, including NeedsAttention, goes to
        // Failure.
        return t.State switch
        {
            TransferState.WaitingForDevice when t.Error?.Code == "timeout" && t.NextAttemptAt is { } retryAt =>
                Strings.Format(
                    "receive.unanswered",
                    t.DeviceName,
                    BeamTime.FromUnix(retryAt).ToLocalTime().ToString("t", CultureInfo.CurrentCulture)),
            TransferState.WaitingForDevice when t.Error?.Code == "rate_limited" && t.Kind == TransferKind.Text =>
                Strings.Format("text.rateLimited", t.DeviceName),
            TransferState.WaitingForDevice => Strings.Format("state.waiting", t.DeviceName),
            TransferState.CheckingAvailability => Strings.Format("state.checking", t.DeviceName),
            TransferState.Connecting => Strings.Get("state.connecting"),
            TransferState.AwaitingAcceptance => t.Direction == TransferDirection.Receive
                ? Strings.Format("receive.notification", t.DeviceName)
                : Strings.Format("state.awaitingAccept", t.DeviceName),
            TransferState.Transferring => Progress(t),
            TransferState.Paused => PausedByPeer(t)
                ? Strings.Format("transfer.pausedByPeer", t.DeviceName)
                : Bytes(t) is { } at
                    ? Strings.Get("state.paused") + ", " + at
                    : Strings.Get("state.paused"),
            TransferState.Resuming => ResumedMoving(t) ? Progress(t) : Strings.Get("state.resuming"),
            TransferState.VerifyingIntegrity => Strings.Get("state.verifying"),
            TransferState.Completed => Strings.Get("state.completed"),
            TransferState.DirectUnavailable => Strings.Get("state.noDirect"),
            TransferState.Cancelled => Strings.Get("state.cancelled"),
            TransferState.Failed when TimedOutHere(t) => Strings.Get("receive.timedOut"),
            TransferState.Failed when DeclinedHere(t) => Strings.Get("transfer.declinedHere"),
            TransferState.Failed when DeclinedThere(t) => Strings.Format("transfer.declinedThere", t.DeviceName),
            _ => Failure(t)
        };
    }

    /// <summary>
    /// Null when the total is unknown, so a paused row then shows the bare paused label.
    /// </summary>
    public static string? Bytes(TransferInfo t) => t.TotalBytes > 0
        ? Strings.Format("transfer.bytes", Formats.Size(Math.Max(t.BytesDone, t.ResumedBytes)), Formats.Size(t.TotalBytes))
        : null;

    /// <summary>
    /// Needs a known total, a positive speed and an ETA. Missing any of them gives the plain
    /// transferring text.
    /// </summary>
    public static string Progress(TransferInfo t) =>
        t.TotalBytes > 0 && t.SpeedBps > 0 && t.EtaSecs is { } remaining
            ? Strings.Format("transfer.progress", Formats.Size(Math.Max(t.BytesDone, t.ResumedBytes)), Formats.Size(t.TotalBytes), Formats.Rate(t.SpeedBps), Formats.TimeLeft(remaining))
            : Strings.Get("state.transferring");

    /// <summary>
    /// A Failed record with "declined" is already handled in StateText, so the declined case here
    /// is only reached from other states such as NeedsAttention. Timeout and protocol errors share
    /// one message, and a null or unknown code gets the generic text.
    /// </summary>
    static string Failure(TransferInfo t) => t.Error?.Code switch
    {
        "unreachable" => Strings.Format("error.unreachable", t.DeviceName),
        "identity_mismatch" => Strings.Format("attention.identityChanged", t.DeviceName),
        "not_trusted" => Strings.Format("attention.notTrusted", t.DeviceName),
        "declined" => Strings.Format("transfer.declinedThere", t.DeviceName),
        "withdrawn_by_peer" => Strings.Format("transfer.withdrawn", t.DeviceName),
        "unsupported_by_peer" => Strings.Format("text.peerTooOld", t.DeviceName),
        "connection_lost" => Strings.Format("error.interrupted", t.DeviceName),
        "version_unsupported" => Strings.Format("error.version", t.DeviceName),
        "protocol" or "timeout" => Strings.Format("error.secure", t.DeviceName),
        _ => Strings.Get("attention.notification"),
    };
}
