/*
 * Immutable records describing device repair and identity reset: a device mismatch report, a
 * chosen way to repair, the repair result, an identity reset result, and a log of connection
 * attempts with per-address outcomes. RepairWay values are built through its static factories.
 * Each factory sets only the fields for one way and leaves the others null.
 */
using System.Text.Json.Serialization;

namespace BrivaTia.Client;

public sealed record DeviceMismatch
{
    public string DeviceId { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string Address { get; init; } = "";
    public long SeenAt { get; init; }
    public bool KnownDevice { get; init; }
}

public sealed record RepairWay
{
    public string? Invitation { get; init; }
    public IReadOnlyList<string>? Addresses { get; init; }
    public string? ShortId { get; init; }
    public string? Code { get; init; }
    public string? Mode { get; init; }
    public int? Seconds { get; init; }
    public IReadOnlyList<string>? InvitationAddresses { get; init; }

    public static RepairWay ByInvitation(string text) => new() { Invitation = text };
    public static RepairWay ByAddresses(IReadOnlyList<string> addresses) => new() { Addresses = addresses };
    public static RepairWay ByNearby(string shortId) => new() { ShortId = shortId };
    public static RepairWay ByCode(string code) => new() { Code = code };
    /// <summary>
    /// Mode carries a fixed string such as "open", "create_invitation" or "create_code". Open()
    /// with no argument yields Mode "open" and a null Seconds.
    /// </summary>
    public static RepairWay Open(int? seconds = null) => new() { Mode = "open", Seconds = seconds };
    /// <summary>
    /// Addresses and InvitationAddresses are separate fields. ByAddresses fills Addresses, while
    /// this factory fills only InvitationAddresses, alongside Mode and Seconds.
    /// </summary>
    public static RepairWay CreateInvitation(
        int? seconds = null,
        IReadOnlyList<string>? addresses = null) => new()
        {
            Mode = "create_invitation",
            Seconds = seconds,
            InvitationAddresses = addresses,
        };
    public static RepairWay CreateCode() => new() { Mode = "create_code" };
}

public sealed record RepairResult
{
    public string PairingId { get; init; } = "";
    /// <summary>
    /// The attribute maps the JSON key "invitation" onto InvitationText, so the JSON name differs
    /// from the property name.
    /// </summary>
    [JsonPropertyName("invitation")]
    public string? InvitationText { get; init; }
    public int? Seconds { get; init; }
}

public sealed record IdentityResetResult
{
    public string OldDeviceId { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string KeyStore { get; init; } = "";
    public bool KeptDevices { get; init; }
    public bool RestartRequired { get; init; }
    public string? CleanupError { get; init; }
}

public sealed record AttemptAddress
{
    public string Address { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Result { get; init; } = "";
    public string? SeenFingerprint { get; init; }
    public string? Message { get; init; }
}

public sealed record DeviceAttempt
{
    public long At { get; init; }
    public string Purpose { get; init; } = "";
    public PathKind? Path { get; init; }
    public BeamError? Error { get; init; }
    /// <summary>
    /// Defaults to an empty list, so an attempt created without addresses exposes an empty list
    /// rather than null.
    /// </summary>
    public IReadOnlyList<AttemptAddress> Addresses { get; init; } = [];
}
