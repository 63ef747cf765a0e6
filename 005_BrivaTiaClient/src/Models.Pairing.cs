/*
 * Immutable records describing a device pairing, presumably sent and received as JSON. A session
 * snapshot holds optional code, request, verification, result and peer parts, and reports
 * completion from its result alone. An update carries only a session's id, state, role and entry
 * path.
 */
using System.Text.Json.Serialization;

namespace BrivaTia.Client;

public sealed record PairingSession
{
    public string PairingId { get; init; } = "";
    public PairingState State { get; init; }
    public PairingRole Role { get; init; }
    public EntryPath Entry { get; init; }
    public PairingCode? Code { get; init; }
    public PairingRequest? Request { get; init; }
    public PairingVerification? Verification { get; init; }
    public PairingResult? Result { get; init; }
    public PairingPeer? Peer { get; init; }

    /// <summary>
    /// Derived from Result and marked JsonIgnore, so neither flag is written to or read from JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsFinished => Result is not null;

    /// <summary>
    /// False both while Result is null and when Ok is anything other than true.
    /// </summary>
    [JsonIgnore]
    public bool Succeeded => Result?.Ok == true;
}

public sealed record PairingUpdate
{
    public string PairingId { get; init; } = "";
    public PairingState State { get; init; }
    public PairingRole Role { get; init; }
    public EntryPath Entry { get; init; }
}

public sealed record PairingRequest
{
    public string PairingId { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string PeerName { get; init; } = "";
    public string PeerOs { get; init; } = "";
    public EntryPath Entry { get; init; }
    public int ApprovalWindowSecs { get; init; }
    public string? RemoteAddress { get; init; }

    /// <summary>
    /// Nullable, so a missing value stays null instead of defaulting to the first enum member.
    /// </summary>
    public PathKind? Path { get; init; }

    public bool Guest { get; init; }
}

/// <summary>
/// Repeats the request's identity fields and adds Role, but has no approval window.
/// </summary>
public sealed record PairingPeer
{
    public string PairingId { get; init; } = "";
    public PairingRole Role { get; init; }
    public EntryPath Entry { get; init; }
    public string DeviceId { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string PeerName { get; init; } = "";
    public string PeerOs { get; init; } = "";
    public string? RemoteAddress { get; init; }
    public PathKind? Path { get; init; }
    public bool Guest { get; init; }
}
