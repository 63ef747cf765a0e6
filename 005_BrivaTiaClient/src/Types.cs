using System.Text.Json.Serialization;

namespace BrivaTia.Client;

/// <summary>
/// NEarby's cryptography as of the Rust core linked into this build
/// (<c>core::status::crypto_info</c>) — self-reported, not observed, and flagged unreviewed.
/// </summary>
public sealed record CryptoInfo
{
    /// <summary>
    /// Empty when the core reports nothing; these strings are shown as reported and are not checked
    /// here.
    /// </summary>
    public string Tls { get; init; } = "";

    public string IdentityKeys { get; init; } = "";

    public IReadOnlyList<string> CipherSuites { get; init; } = [];

    public IReadOnlyList<string> KeyExchangeGroups { get; init; } = [];

    public string Hash { get; init; } = "";
}

/// <summary>The pairing invitation this device encodes into its paired code.</summary>
public sealed record Invitation
{
    /// <summary>Base64 of the invitation.</summary>
    [JsonPropertyName("invitation")]
    public string Text { get; init; } = "";

    /// <summary>
    /// Null when the invitation carries no lifetime.
    /// </summary>
    public int? Seconds { get; init; }
}

/// <summary>
/// A fresh pairing invitation. The code and link change every few seconds by design, so
/// savers must not persist them; the pairing id is stable and is what saves bind to.
/// </summary>
public sealed record PairingCode
{
    /// <summary>
    /// Saves bind to this id rather than to Code or Link, which rotate every few seconds.
    /// </summary>
    public string PairingId { get; init; } = "";

    /// <summary>The 8 wire characters.</summary>
    public string Code { get; init; } = "";

    /// <summary>The grouped form to show people.</summary>
    public string CodeDisplay { get; init; } = "";

    /// <summary>The code as a link, when headsets can scan QR codes.</summary>
    public string Link { get; init; } = "";

    /// <summary>The TTL from the last poll. <see cref="SecondsLeft"/> counts down from it.</summary>
    public int Seconds { get; init; }

    /// <summary>
    /// Set only in code, never read from or written to JSON. Null makes SecondsLeft fall back to
    /// the raw Seconds value.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? EndsAt { get; init; }

    /// <summary>Live countdown; a server-driven poll snapback would make a raw TTL jump backwards.</summary>
    [JsonIgnore]
    public int SecondsLeft => EndsAt is { } end ? Math.Max(0, (int)Math.Ceiling((end - DateTimeOffset.UtcNow).TotalSeconds)) : Seconds;
}

/// <summary>A connection state change during a one-shot <c>send</c> or <c>receive</c>.</summary>
public sealed record ConnectUpdate
{
    public string DeviceId { get; init; } = "";

    public ConnectState State { get; init; }

    /// <summary>
    /// Null until a path is known for this update.
    /// </summary>
    public PathKind? Path { get; init; }

    /// <summary>
    /// Null unless this change carries a failure.
    /// </summary>
    public BeamError? Error { get; init; }

    /// <summary>
    /// Kept as the raw number from the backend, with no conversion to a time here.
    /// </summary>
    public long? ExpiresAt { get; init; }
}

/// <summary>Live facts from a running client.</summary>
public sealed record Activity
{
    /// <summary>
    /// Idle by default, so a missing state in the data reads as no activity.
    /// </summary>
    public ActivityState State { get; init; } = ActivityState.Idle;

    public int Sending { get; init; }

    public int Receiving { get; init; }

    public int OffersWaiting { get; init; }

    public int PairingsWaiting { get; init; }

    public int Queued { get; init; }

    public int NeedsAttention { get; init; }

    /// <summary>The send backend's <c>OUTGOING</c> set, from its status block.
    /// Zero on Android and when the block is missing.</summary>
    public int ActiveSending { get; init; }

    public int ActiveReceiving { get; init; }

    public bool KeepAwake { get; init; }

    public int GuestSessions { get; init; }
}

/// <summary>Live facts about remote devices, keyed by backend device id.</summary>
public sealed record DeviceConnection
{
    /// <summary>
    /// The key that matches ConnectUpdate.DeviceId for the same remote device.
    /// </summary>
    public string DeviceId { get; init; } = "";

    /// <summary>Null while the device is unpaired in the backend's store.</summary>
    public PathKind? Path { get; init; }
}
