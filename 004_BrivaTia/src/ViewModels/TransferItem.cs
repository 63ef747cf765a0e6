/*
 * An immutable display row for one transfer, plus the flags that decide which actions the row
 * offers. Each flag is computed from the row's list, state and error code, and from the guest,
 * peer-pause and declined markers that are set when the row is built.
 */
namespace BrivaTia.ViewModels;

public sealed record TransferItem(
    string Id, TransferList List, BrivaTia.Client.TransferDirection Direction,
    string Title, string Detail, string StateText, double Progress, bool ShowsProgress,
    long StartedAt, BrivaTia.Client.TransferState State, string ErrorCode)
{
    public string JobId { get; init; }
    public string DeviceName { get; init; } = "";
    public long BytesDone { get; init; }
    public bool DeclinedHere { get; init; }
    public bool PausedByPeer { get; init; }
    public bool Ended { get; init; }
    public BrivaTia.Client.TransferKind Kind { get; init; } = BrivaTia.Client.TransferKind.Files;
    /// <summary>
    /// Only a text transfer that this side received and that finished completely can show its text.
    /// </summary>
    public bool CanShowText =>
        Kind == BrivaTia.Client.TransferKind.Text && Direction == BrivaTia.Client.TransferDirection.Receive
        && State == BrivaTia.Client.TransferState.Completed;

    public bool Guest { get; init; }
    /// <summary>
    /// Guest rows can never be paused. Otherwise pausing covers both queued states and in-progress
    /// states.
    /// </summary>
    public bool CanPause => !Guest && State is BrivaTia.Client.TransferState.WaitingForDevice
        or BrivaTia.Client.TransferState.DirectUnavailable or BrivaTia.Client.TransferState.Connecting
        or BrivaTia.Client.TransferState.Transferring or BrivaTia.Client.TransferState.AwaitingAcceptance;
    /// <summary>
    /// A pause set by the other device can't be lifted here. Unlike the other actions, this one
    /// doesn't check Guest.
    /// </summary>
    public bool CanResume => State == BrivaTia.Client.TransferState.Paused && !PausedByPeer;
    /// <summary>
    /// Offered only for a row still in the queued list that is waiting for its device or has no
    /// direct path.
    /// </summary>
    public bool CanTryNow => !Guest && List == TransferList.Queued
        && State is BrivaTia.Client.TransferState.WaitingForDevice or BrivaTia.Client.TransferState.DirectUnavailable;

    // Retry. Never for a declined item or a pairing /
    // policy problem — retrying those is pointless.
    public bool CanRetry => !Guest && List == TransferList.NeedsAttention && !DeclinedHere
        && State is BrivaTia.Client.TransferState.Failed or BrivaTia.Client.TransferState.NeedsAttention && ErrorCode is not ("identity_mismatch" or "expired" or "not_trusted");
    /// <summary>
    /// Only rows in the active or queued list qualify, and never once they are cancelled or
    /// completed.
    /// </summary>
    public bool CanCancel => List is TransferList.Active or TransferList.Queued
        && State != BrivaTia.Client.TransferState.Cancelled
        && State != BrivaTia.Client.TransferState.Completed;
    /// <summary>
    /// Ended is copied from the transfer's IsFinal when the row is built.
    /// </summary>
    public bool CanRemove => Ended;
}
