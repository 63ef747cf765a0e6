/*
 * Immutable snapshot of a port mapping: its state, which starts as Off, an enabled flag, protocol,
 * gateway and external address, internal port, lifetime figures, change flags and the last error,
 * if any.
 */
namespace BrivaTia.Client;

using BrivaTia;

public sealed record PortMapping
{
    public PortMappingState State { get; init; } = PortMappingState.Off;

    public bool Enabled { get; init; }
    public string? Protocol { get; init; }
    public string? Gateway { get; init; }
    public string? ExternalAddress { get; init; }
    public int InternalPort { get; init; }
    /// <summary>
    /// The lifetime fields stay null when unset, while InternalPort defaults to zero.
    /// </summary>
    public long? LifetimeSecs { get; init; }
    public long? ExpiresAt { get; init; }
    public long? LifetimeRemainingSecs { get; init; }
    public bool PortDiffers { get; init; }
    public bool Changed { get; init; }
    public BeamError? LastError { get; init; }
}
