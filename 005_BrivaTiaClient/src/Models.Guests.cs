using System.Text.Json.Serialization;

namespace BrivaTia.Client;

/// <summary>
/// Result of a Send. There is no transfer id at send time: beams might
/// merge, so ids are assigned when the sender saves (surfaced through
/// jobs). <see cref="TransferId"/> is the sole id of a one-beam send and
/// the first of a multi-beam one.
/// </summary>
public sealed record SendResult
{
    public string? TransferId { get; init; }
    /// <summary>
    /// Empty until the sender saves; when non-empty, TransferId is its first entry.
    /// </summary>
    public IReadOnlyList<string> TransferIds { get; init; } = [];
    public string? JobId { get; init; }
}

/// <summary>
/// Shape of a guest session over the wire. Mirrors BrivaTia.Daemon.
/// </summary>
public sealed record GuestSession
{
    public string SessionId { get; init; } = "";
    public GuestRole Role { get; init; }
    public string DeviceId { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string Name { get; init; } = "";
    public string Os { get; init; } = "";
    public GuestState State { get; init; }
    /// <summary>
    /// Null until a path is known.
    /// </summary>
    public PathKind? Path { get; init; }
    /// <summary>
    /// CreatedAt and ExpiresAt are raw numbers; their unit comes from the daemon.
    /// </summary>
    public long CreatedAt { get; init; }
    public long ExpiresAt { get; init; }
    /// <summary>
    /// Null when the session cannot be resumed; otherwise a deadline alongside ExpiresAt.
    /// </summary>
    public long? ResumeUntil { get; init; }
    public IReadOnlyList<string> Transfers { get; init; } = [];
    public string? CurrentTransferId { get; init; }

    /// <summary>
    /// True when this value was rebuilt from the daemon's runtime record
    /// rather than received live.
    /// </summary>
    public bool Restored { get; init; }
}

/// <summary>
/// Reason is a plain string, so callers compare its text; Error is null when the end was not a
/// failure.
/// </summary>
public sealed record GuestEnd
{
    public string SessionId { get; init; } = "";
    public string Reason { get; init; } = "";
    public BeamError? Error { get; init; }
}

public sealed record GuestInvitation
{
    public string? PairingId { get; init; }
    /// <summary>
    /// Serialized under the wire name "invitation", so renaming the property does not change the
    /// payload.
    /// </summary>
    [JsonPropertyName("invitation")]
    public string? InvitationText { get; init; }
    public int? Seconds { get; init; }
}

/// <summary>
/// Discriminated join over the three forms join accepts.
/// Only the fields set are sent.
/// </summary>
public sealed record GuestJoin
{
    public string? Code { get; init; }
    public string? Invitation { get; init; }
    public string? ShortId { get; init; }
    public IReadOnlyList<string>? Addresses { get; init; }

    /// <summary>
    /// The factories set exactly one field each, so a join built through them carries a single
    /// form; the three-forms summary counts addresses-only joins, yet ByAddresses is a fourth
    /// factory.
    /// </summary>
    public static GuestJoin ByCode(string code) => new() { Code = code };
    public static GuestJoin ByInvitation(string text) => new() { Invitation = text };
    public static GuestJoin ByNearby(string shortId) => new() { ShortId = shortId };
    public static GuestJoin ByAddresses(IReadOnlyList<string> addresses) => new() { Addresses = addresses };
}

/// <summary>
/// What a quit would interrupt. daemon shutdown answers this refusal
/// before anything stops: an app quit is a confirmation, not a
/// compensation.
/// </summary>
public sealed record QuitCheck
{
    public bool WouldInterrupt { get; init; }
    public IReadOnlyList<TransferInfo> ActiveTransfers { get; init; } = [];
    public int Queued { get; init; }
    public int OffersWaiting { get; init; }
    public int GuestSessions { get; init; }
    /// <summary>
    /// Lets a quit prompt say whether queued items survive the restart.
    /// </summary>
    public bool QueuePersisted { get; init; }
}
