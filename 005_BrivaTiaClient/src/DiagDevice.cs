namespace BrivaTia.Client;

/// <summary>One paired device's diagnostics (<see cref="Inspector.GetDevice"/>) — the phone's live state and addresses.</summary>
public sealed record DiagDevice
{
    /// <summary>
    /// Defaults to an empty string, and Name, Addresses and Reasons also default to empty values,
    /// so a snapshot never exposes null for them unless an initializer sets it. Reachability can
    /// differ from ConnectedNow: while connected it reports the phone's own last word, and Path is
    /// set only while connected.
    /// </summary>
    public string DeviceId { get; init; } = "";

    /// <summary>The paired device's name.</summary>
    public string Name { get; init; } = "";

    /// <summary>The merged verdict: LAN / Beam / Offline / Connecting, or the phone's own last word while it's connected.</summary>
    public Reachability Reachability { get; init; }

    /// <summary>The phone's connection to this instance is live right now.</summary>
    public bool ConnectedNow { get; init; }

    /// <summary>Lan/Beam while connected, else null.</summary>
    public PathKind? Path { get; init; }

    /// <summary>The phone's last-reported status.</summary>
    public LastStatus? LastStatus { get; init; }

    /// <summary>Unix ms of the phone's last successful connection, if any.</summary>
    public long? LastConnectedAt { get; init; }

    /// <summary>The endpoints the phone told this instance it connects on.</summary>
    public IReadOnlyList<DiagDeviceAddress> Addresses { get; init; } = [];

    /// <summary>The most recent attempt to reach the phone, or null.</summary>
    public DeviceAttempt? LastAttempt { get; init; }

    /// <summary>A sustained, conspicuous health difference between the instances, or null.</summary>
    public DeviceMismatch? Mismatch { get; init; }

    /// <summary>Why "Connecting" persists, when it does.</summary>
    public IReadOnlyList<string> Reasons { get; init; } = [];
}
