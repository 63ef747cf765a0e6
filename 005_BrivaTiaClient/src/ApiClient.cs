namespace BrivaTia.Client;

/// <summary>
/// Read-only summary of the core: identity, build and runtime state.
/// </summary>
public sealed record BeamStatus
{
    /// <summary>
    /// Strings default to empty rather than null, so a status built without them still reads as
    /// blank text.
    /// </summary>
    public string CoreVersion { get; init; } = "";
    public int ProtocolVersion { get; init; }
    public string DeviceId { get; init; } = "";
    public string Fingerprint { get; init; } = "";
    public string ShortId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string Os { get; init; } = "";
    public string KeyStore { get; init; } = "";
    public int ListenPort { get; init; }
    /// <summary>
    /// Defaults to an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> ListenAddresses { get; init; } = [];
    public bool LanVisible { get; init; }
    public bool DiscoveryActive { get; init; }
    public bool LanBrowse { get; init; }
    public bool DiscoveryAnnouncing { get; init; }
    public bool DiscoveryBrowsing { get; init; }
    /// <summary>
    /// Null here carries meaning, unlike the empty-string defaults above.
    /// </summary>
    public string? DiscoveryError { get; init; }
    /// <summary>
    /// Nullable, so a missing value stays distinct from zero.
    /// </summary>
    public int? PairingOpenSecs { get; init; }
    public bool InternetReachable { get; init; }
}

/// <summary>
/// Filter set for the transfer history. All filters are optional.
/// </summary>
public sealed record HistoryQuery
{
    /// <summary>Free-text search.</summary>
    public string? Query { get; init; }
    /// <summary>Transfer direction.</summary>
    public TransferDirection? Direction { get; init; }
    /// <summary>Peer device id.</summary>
    public string? DeviceId { get; init; }
    /// <summary>Transfer state.</summary>
    public TransferState? Status { get; init; }
    /// <summary>History category.</summary>
    public HistoryCategory? Category { get; init; }
    /// <summary>Guest filter.</summary>
    public bool? Guest { get; init; }
    /// <summary>Earliest time, unix seconds.</summary>
    public long? Since { get; init; }
    /// <summary>Latest time, unix seconds.</summary>
    public long? Until { get; init; }
    /// <summary>Maximum number of returned records.</summary>
    public int? Limit { get; init; }
    /// <summary>Records skipped ahead of the Limit.</summary>
    public int? Offset { get; init; }
}

/// <summary>
/// The filtered transfer history: the returned records, the store total and
/// the number matching the filters.
/// </summary>
public sealed record HistoryPage
{
    /// <summary>
    /// Defaults to an empty list, so a page with no records can be enumerated directly.
    /// </summary>
    public IReadOnlyList<HistoryEntry> Entries { get; init; } = [];
    public int Total { get; init; }
    /// <summary>
    /// Total counts the whole store and Matched the filtered set; Entries can hold fewer than
    /// Matched when a limit or offset applies.
    /// </summary>
    public int Matched { get; init; }
}
