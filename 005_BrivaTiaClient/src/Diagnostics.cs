namespace BrivaTia.Client;

/// <summary>One report of why this computer can or can't be reached, as the core sees it now.</summary>
public sealed record Diagnostics
{
    public long GeneratedAt { get; init; }
    public DiagListening Listening { get; init; } = new();
    public IReadOnlyList<DiagInterface> Interfaces { get; init; } = [];
    public DiagRoutes Routes { get; init; } = new();
    public DiagMdns Mdns { get; init; } = new();
    public DiagPairingService PairingService { get; init; } = new();
    public DiagReflector Reflector { get; init; } = new();
    public DiagIncoming Incoming { get; init; } = new();
    public IReadOnlyList<DiagDevice> Devices { get; init; } = [];
    public PortMapping? PortMapping { get; init; }
    public IReadOnlyList<DiagReason> Reasons { get; init; } = [];
}

/// <summary>The socket the core listens on.</summary>
public sealed record DiagListening
{
    public bool Bound { get; init; }
    public string Address { get; init; } = "";
    public int Port { get; init; }
    public bool AllInterfaces { get; init; }
    public string Transport { get; init; } = "";
    public int ConfiguredPort { get; init; }
}

/// <summary>One network interface of this computer.</summary>
public sealed record DiagInterface
{
    public string Name { get; init; } = "";
    public bool DefaultRoute { get; init; }
    public bool Loopback { get; init; }
    public bool VpnLike { get; init; }
    public IReadOnlyList<DiagAddress> Addresses { get; init; } = [];
}

/// <summary>One address of an interface: its family ("ipv4", "ipv6") and kind ("private", "link_local", …).</summary>
public sealed record DiagAddress
{
    public string Address { get; init; } = "";
    public string Family { get; init; } = "";
    public string Kind { get; init; } = "";
}
