namespace BrivaTia.Client;

/// <summary>
/// BrivaTia.Settings.v1 document with its fixed defaults.
/// </summary>
/// <remarks>
/// Parameterless constructor (all init-only props) for deserialization.
/// </remarks>
public sealed record BeamSettings
{
    /// <summary>Schema format version, default 1.</summary>
    public int Format { get; init; } = 1;

    /// <summary>DeviceName, default empty.</summary>
    public string? DeviceName { get; init; } = "";

    /// <summary>ListenPort, default 47470.</summary>
    public int ListenPort { get; init; } = 47470;

    /// <summary>LanVisible, default false.</summary>
    public bool LanVisible { get; init; }

    /// <summary>DownloadDir, default null.</summary>
    public string? DownloadDir { get; init; }

    /// <summary>CollisionRule, default rename.</summary>
    public CollisionRule CollisionRule { get; init; } = CollisionRule.Rename;

    /// <summary>ApprovalWindowSecs, default 60.</summary>
    public int ApprovalWindowSecs { get; init; } = 60;

    /// <summary>LanBrowse, default null.</summary>
    public bool? LanBrowse { get; init; }

    /// <summary>PreserveMtime, default true.</summary>
    public bool PreserveMtime { get; init; } = true;

    /// <summary>Send limit in bytes/sec, default null.</summary>
    public long? SendLimitBps { get; init; }

    /// <summary>Receive limit in bytes/sec, default null.</summary>
    public long? ReceiveLimitBps { get; init; }

    /// <summary>MaxParallelTransfers, default 4.</summary>
    public int MaxParallelTransfers { get; init; } = 4;

    /// <summary>KeepPartialOnCancel, default false.</summary>
    public bool KeepPartialOnCancel { get; init; }

    /// <summary>PortMappingEnabled, default false.</summary>
    public bool PortMappingEnabled { get; init; }

    /// <summary>AskBeforeReceiving, default true.</summary>
    public bool AskBeforeReceiving { get; init; } = true;

    /// <summary>AutoAcceptTrusted, default false.</summary>
    public bool AutoAcceptTrusted { get; init; }

    /// <summary>AutoAcceptText, default false.</summary>
    public bool AutoAcceptText { get; init; }

    /// <summary>OpenFolderAfterReceive, default false.</summary>
    public bool OpenFolderAfterReceive { get; init; }

    /// <summary>AutoAcceptMaxBytes, default 1 GiB.</summary>
    public long? AutoAcceptMaxBytes { get; init; } = 1073741824L;

    /// <summary>AutoAcceptBudgetBytes, default 5 GiB.</summary>
    public long? AutoAcceptBudgetBytes { get; init; } = 5368709120L;

    /// <summary>CheckInterval, default 10m.</summary>
    public string? CheckInterval { get; init; } = "10m";

    /// <summary>QueueRetention, default until_delivered.</summary>
    public string? QueueRetention { get; init; } = "until_delivered";

    /// <summary>HistoryRetention, default 30d.</summary>
    public string? HistoryRetention { get; init; } = "30d";

    /// <summary>HistoryTextExcerpt, default false.</summary>
    public bool HistoryTextExcerpt { get; init; }

    /// <summary>GuestResumeWindowSecs, default 900.</summary>
    public int GuestResumeWindowSecs { get; init; } = 900;

    /// <summary>PairingServiceEnabled, default false.</summary>
    public bool PairingServiceEnabled { get; init; }

    /// <summary>PairingServiceUrl, default null.</summary>
    public string? PairingServiceUrl { get; init; }

    /// <summary>ReflectorAddress, default null: optional explicit Talk fallback endpoint.</summary>
    public string? ReflectorAddress { get; init; }

    /// <summary>
    /// Diagnostic flag: true when this process has a publicly reachable address. Defaults false.
    /// </summary>
    public bool InternetReachable { get; init; }

    /// <summary>
    /// Declaring the copy constructor below removes the implicit parameterless one, so this must
    /// stay for deserializers and plain `new BeamSettings()`, which leave every property at its
    /// default.
    /// </summary>
    public BeamSettings() { }

    /// <summary>
    /// Every `with` expression on this record calls this constructor. A sealed record may keep it
    /// private. Every property must be copied here. One left out is not carried over and falls back
    /// to its default, so `settings with { ListenPort = 5000 }` could quietly reset an unrelated
    /// setting.
    /// </summary>
    private BeamSettings(BeamSettings original)
    {
        // Property initializers run before this body, so each line overwrites a default. The order
        // of the assignments does not matter.
        Format = original.Format;
        DeviceName = original.DeviceName;
        ListenPort = original.ListenPort;
        LanVisible = original.LanVisible;
        DownloadDir = original.DownloadDir;
        CollisionRule = original.CollisionRule;
        ApprovalWindowSecs = original.ApprovalWindowSecs;
        // Null is copied as null, so an unset LanBrowse stays distinct from an explicit false.
        LanBrowse = original.LanBrowse;
        PreserveMtime = original.PreserveMtime;
        // Null limits are copied as null, so an unset cap stays unset rather than becoming zero.
        SendLimitBps = original.SendLimitBps;
        ReceiveLimitBps = original.ReceiveLimitBps;
        MaxParallelTransfers = original.MaxParallelTransfers;
        KeepPartialOnCancel = original.KeepPartialOnCancel;
        PortMappingEnabled = original.PortMappingEnabled;
        AskBeforeReceiving = original.AskBeforeReceiving;
        AutoAcceptTrusted = original.AutoAcceptTrusted;
        AutoAcceptText = original.AutoAcceptText;
        OpenFolderAfterReceive = original.OpenFolderAfterReceive;
        // A stored null here must survive the copy. Without this line the copy would get the 1 GiB
        // default (1073741824) in its place, and the budget below would get 5 GiB (5368709120).
        AutoAcceptMaxBytes = original.AutoAcceptMaxBytes;
        AutoAcceptBudgetBytes = original.AutoAcceptBudgetBytes;
        // The retention and interval strings are copied as written, so a copy keeps the same text
        // as the original.
        CheckInterval = original.CheckInterval;
        QueueRetention = original.QueueRetention;
        HistoryRetention = original.HistoryRetention;
        HistoryTextExcerpt = original.HistoryTextExcerpt;
        GuestResumeWindowSecs = original.GuestResumeWindowSecs;
        PairingServiceEnabled = original.PairingServiceEnabled;
        PairingServiceUrl = original.PairingServiceUrl;
        ReflectorAddress = original.ReflectorAddress;
        // Diagnostic state is copied too, so a copy keeps the reachability flag of the original.
        InternetReachable = original.InternetReachable;
    }
}
