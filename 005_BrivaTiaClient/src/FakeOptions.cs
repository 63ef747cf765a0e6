namespace BrivaTia.Client;

/// <summary>Options that drive <see cref="FakeBeamService"/> (demo mode).</summary>
public sealed record FakeOptions
{
    /// <summary>Duration multiplier for simulated transfers (0.5 = twice as fast).</summary>
    public double TimeScale { get; init; } = 1.0;

    /// <summary>This device's display name in the fake.</summary>
    public string DeviceName { get; init; } = "Surface Laptop";

    /// <summary>Pre-seed a paired device and a LAN-discovered device on startup.</summary>
    public bool SeedDevices { get; init; } = true;

    /// <summary>Pre-seed an in-flight transfer, a queued one, and a history item.</summary>
    public bool SeedTransfers { get; init; } = true;

    /// <summary>Publish a fake LAN discovery advertisement.</summary>
    public bool LanVisible { get; init; } = true;

    /// <summary>After this delay, publish a fake incoming pairing request (null = never).</summary>
    public TimeSpan? IncomingPairingAfter { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>After this delay, publish a fake incoming transfer offer (null = never).</summary>
    public TimeSpan? IncomingOfferAfter { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Delay after boot before the app sees running status (to exercise the splash).</summary>
    public TimeSpan StartDelay { get; init; } = TimeSpan.FromMilliseconds(400);

    /// <summary>Simulates the Send-To service being enabled in Explorer.</summary>
    public bool PairingServiceEnabled { get; init; } = true;

    /// <summary>What port mapping query returns.</summary>
    public PortMappingState PortMappingOutcome { get; init; } = PortMappingState.Mapped;

    /// <summary>If set, Start fails with this code (to exercise the connection error path).</summary>
    public string? FailWith { get; init; }
}
