namespace BrivaTia.Client;

/// <summary>Actively discoverable on the local network (<see cref="Inspector.GetMdns"/>).</summary>
public sealed record DiagMdns
{
    /// <summary>
    /// Whether this instance is visible on the local network. Browsing describes behaviour only
    /// while this is set.
    /// </summary>
    public bool Visible { get; init; }

    /// <summary>Whether paired devices discover this instance.</summary>
    public bool Browse { get; init; }

    /// <summary>Whether it's advertised right now.</summary>
    public bool Announcing { get; init; }

    /// <summary>Whether as visible it re-listens for upgrade opportunities.</summary>
    public bool Browsing { get; init; }

    /// <summary>
    /// Null when discovery reports no error. An error can appear alongside any combination of the
    /// flags.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>How many paired devices actively browse and might discover this visible instance.</summary>
    public int Nearby { get; init; }
}
