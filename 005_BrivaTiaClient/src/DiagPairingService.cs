namespace BrivaTia.Client;

/// <summary>The hosted service's approval window (<see cref="Inspector.GetPairingService"/>).</summary>
public sealed record DiagPairingService
{
    /// <summary>
    /// Defaults to an empty string rather than null, so callers can compare it without a null
    /// check.
    /// </summary>
    public string State { get; init; } = "";

    /// <summary>Whether serving new pairings at all.</summary>
    public bool Enabled { get; init; }

    public bool AddressSet { get; init; }

    /// <summary>
    /// Internet reachability is one of the conditions CodeActive requires, so when this is false
    /// CodeActive is expected to be false too.
    /// </summary>
    public bool InternetReachable { get; init; }

    public bool ReflectorSet { get; init; }

    /// <summary>Whether the registration code currently validates (set + fresh + on the internet + within the cap).</summary>
    public bool CodeActive { get; init; }

    /// <summary>How many app connections it keeps open right now (outside it, only hellos are answered).</summary>
    public int KeptConnections { get; init; }
}
