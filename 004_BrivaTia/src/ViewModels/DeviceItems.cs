using BrivaTia.Client;
using BrivaTia.Client.Resources;

namespace BrivaTia.ViewModels;

// One row in Devices.
public sealed record DeviceItem
{
    public DeviceItem(string Id, string Name, string OsText, Reach Reach, int Waiting,
        string Fingerprint, DateTimeOffset PairedOn, DateTimeOffset? LastConnected)
    {
        // Only the eight constructor values are set here; the later properties keep their defaults
        // unless set through init.
        this.Id = Id; this.Name = Name; this.OsText = OsText; this.Reach = Reach;
        this.Waiting = Waiting; this.Fingerprint = Fingerprint;
        this.PairedOn = PairedOn; this.LastConnected = LastConnected;
    }

    public string Id { get; init; }
    public string Name { get; init; }
    public string OsText { get; init; }
    public Reach Reach { get; init; }
    public int Waiting { get; init; }
    public string? Fingerprint { get; init; }
    public DateTimeOffset PairedOn { get; init; }
    public DateTimeOffset? LastConnected { get; init; }

    // The key is the same; the fingerprint isn't -- reinstalled or a different machine.
    public bool IdentityChanged { get; init; }
    public string? SeenFingerprint { get; init; }
    public string? SeenAddress { get; init; }

    // Whether the peer can be reached now; null until that is known.
    public bool? CanConnectNow { get; init; }

    // On an identity change, or when the peer can't be reached now.
    public bool NeedsPairAgain => IdentityChanged || CanConnectNow is false;

    // The receive rules for this device and the folder it receives into.
    public ReceivePolicy ReceivePolicy { get; init; } = ReceivePolicy.Default;
    public string? ReceiveDir { get; init; }

    // The peer's addresses and its latest connection state; empty and null until known.
    public IReadOnlyList<string> Addresses { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Compared with object.Equals, so null on both sides counts as equal.
    /// </summary>
    public ConnectUpdate? Connection { get; init; }

    public string ReachText => DevicesViewModel.ReachText(Reach, Name);
    public string ReachHelp => DevicesViewModel.ReachHelp(Reach);

    /// <summary>
    /// Null rather than a zero count when Waiting is zero or less.
    /// </summary>
    public string? WaitingText => Waiting > 0 ? Strings.Count("device.waitingCount", Waiting) : null;

    /// <summary>
    /// Addresses are compared element by element; a record's generated equality would compare the
    /// list reference, so two items with equal address lists would be unequal.
    /// </summary>
    public bool Equals(DeviceItem? other) => other is not null
        && Id == other.Id && Name == other.Name && OsText == other.OsText && Reach == other.Reach
        && Waiting == other.Waiting && Fingerprint == other.Fingerprint && PairedOn == other.PairedOn
        && LastConnected == other.LastConnected && IdentityChanged == other.IdentityChanged
        && SeenFingerprint == other.SeenFingerprint && SeenAddress == other.SeenAddress
        && CanConnectNow == other.CanConnectNow && ReceivePolicy == other.ReceivePolicy
        && ReceiveDir == other.ReceiveDir && Addresses.SequenceEqual(other.Addresses)
        && Equals(Connection, other.Connection);

    /// <summary>
    /// Hashes only fields that Equals also compares, so equal items always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Name, Reach, Waiting,
        IdentityChanged, CanConnectNow, ReceivePolicy, ReceiveDir);

    /// <summary>
    /// Yields only the eight constructor values; the later init properties are left out.
    /// </summary>
    public void Deconstruct(out string Id, out string Name, out string OsText, out Reach Reach, out int Waiting,
        out string? Fingerprint, out DateTimeOffset PairedOn, out DateTimeOffset? LastConnected)
    {
        Id = this.Id; Name = this.Name; OsText = this.OsText; Reach = this.Reach;
        Waiting = this.Waiting; Fingerprint = this.Fingerprint;
        PairedOn = this.PairedOn; LastConnected = this.LastConnected;
    }
}

// A peer heard on the LAN that isn't paired.
public sealed record NearbyItem(string ShortId, string Name);
