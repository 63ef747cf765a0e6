namespace BrivaTia.Client;

/// <summary>The answer to one check of a trusted device: whether and how it could be reached.</summary>
public sealed record DeviceCheck
{
    public string DeviceId { get; init; } = "";
    public bool Ok { get; init; }
    public Reachability Reachability { get; init; }
    public PathKind? Path { get; init; }
    public string? Address { get; init; }
    public BeamError? Error { get; init; }
    public DeviceAttempt? Attempt { get; init; }
}
