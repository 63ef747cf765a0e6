namespace BrivaTia.Client;

/// <summary>A kept platform-API mapping owned by this instance. See <see cref="Inspector.GetRoutes"/>.</summary>
public sealed record DiagRoutes
{
    /// <summary>Whether the kept mapping is an IPv4 default (0.0.0.0/0).</summary>
    public bool Ipv4Default { get; init; }

    /// <summary>Whether the kept mapping is an IPv6 default (::/0).</summary>
    public bool Ipv6Default { get; init; }

    /// <summary>The kept mapping's IPv4 source route, when routed.</summary>
    public string? Ipv4Source { get; init; }

    /// <summary>The kept mapping's IPv6 source route, when routed.</summary>
    public string? Ipv6Source { get; init; }
}
