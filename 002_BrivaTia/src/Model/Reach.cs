namespace BrivaTia.Model;

/// <summary>How a device can be reached.</summary>
public enum Reach
{
    /// <summary>
    /// Checking is the state before reachability is known, not a failure.
    /// </summary>
    Checking,
    LocalDirect,
    InternetDirect,
    NotReachable,
}
