namespace BrivaTia.Client;

/// <summary>Incoming-attempt summary across all devices (<see cref="Inspector.GetIncoming"/>).</summary>
public sealed record DiagIncoming
{
    /// <summary>
    /// Counts every incoming attempt. Authenticated and Trusted are later stages of the same
    /// attempts, so expect Attempts ≥ Authenticated ≥ Trusted.
    /// </summary>
    public int Attempts { get; init; }

    /// <summary>Reached the connection-key handshake.</summary>
    public int Authenticated { get; init; }

    /// <summary>Fully used this instance's connection key.</summary>
    public int Trusted { get; init; }

    /// <summary>Unix ms of the most recent incoming attempt, if any.</summary>
    public long? LastAt { get; init; }
}
