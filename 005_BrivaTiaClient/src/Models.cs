/*
 * Records for paired and nearby devices, filled by System.Text.Json from the client's JSON output.
 * TrustedDevice adds computed properties marked JsonIgnore: a display-name choice and timestamps
 * passed through BeamTime.FromUnix.
 */
using System.Text.Json.Serialization;

namespace BrivaTia.Client;

/// <summary>A paired server from <c>list --json</c>.</summary>
public sealed record TrustedDevice
{
    public string DeviceId { get; init; } = "";

    public string PeerName { get; init; } = "";

    /// <summary>
    /// Unlike the other strings, this has no default, so it may be null when the key is missing;
    /// DisplayName copes with that.
    /// </summary>
    public string LocalName { get; init; }

    public string Os { get; init; } = "unknown";

    public string Fingerprint { get; init; } = "";

    public long PairedAt { get; init; }

    public long? LastConnectedAt { get; init; }

    public LastStatus? LastStatus { get; init; }

    public bool RequireApproval { get; init; } = true;

    public IReadOnlyList<string> Addresses { get; init; } = [];

    public int PendingTransfers { get; init; }

    /// <summary>
    /// The JSON key has_pair_secret fills this property.
    /// </summary>
    [JsonPropertyName("has_pair_secret")]
    public bool? CanConnectNow { get; init; }

    /// <summary>
    /// This alias is ignored by the serializer, so the key is not written twice.
    /// </summary>
    [JsonIgnore]
    public bool? HasPairSecret => CanConnectNow;

    public PathKind? Path { get; init; }

    public Reachability? Reachability { get; init; }

    public bool ConnectedNow { get; init; }

    public IReadOnlyList<string> UserAddresses { get; init; } = [];

    public DeviceMismatch? Mismatch { get; init; }

    public ReceivePolicy ReceivePolicy { get; init; } = ReceivePolicy.Default;

    public string? ReceiveDir { get; init; }

    /// <summary>
    /// A null, empty or whitespace LocalName such as "  " falls back to PeerName.
    /// </summary>
    [JsonIgnore]
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(LocalName) ? LocalName : PeerName;

    [JsonIgnore]
    public DateTimeOffset PairedOn => BeamTime.FromUnix(PairedAt);

    /// <summary>
    /// This stays null when LastConnectedAt is absent.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? LastConnected =>
        LastConnectedAt is { } when ? BeamTime.FromUnix(when) : null;
}

/// <summary>A nearby beam from <c>radar --json</c> / GUI Scan.</summary>
public sealed record NearbyDevice
{
    public string ShortId { get; init; } = "";

    public string Name { get; init; } = "";

    public IReadOnlyList<string> Addresses { get; init; } = [];

    public int Protocol { get; init; }

    public string? TrustedDeviceId { get; init; }
}
