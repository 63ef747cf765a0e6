namespace BrivaTia.Client;

/// <summary>Whether this instance hosts the reflector (<see cref="Inspector.GetReflector"/>).</summary>
public sealed record DiagReflector
{
    /// <summary>Never/Starting/Enabled/Disabled/AddressInUse/Failed.</summary>
    public string State { get; init; } = "";

    /// <summary>While currently enabled.</summary>
    public string? PublicAddress { get; init; }

    /// <summary>
    /// Null when no error is recorded. State stays the primary verdict, and this only carries the
    /// cause.
    /// </summary>
    public BeamError? Error { get; init; }
}
