namespace BrivaTia.Client;

    // ---------- Pairing exchanges ----------

    /// <summary>
    /// What the server hands both sides once a pairing is established: the code to compare aloud 
    /// before confirming.
    /// </summary>
    public sealed record PairingVerification
    {
        public string PairingId { get; init; } = "";
        public string DeviceId { get; init; } = "";
        public string Fingerprint { get; init; } = "";
        public string PeerName { get; init; } = "";
        /// <summary>The peer's platform, shown beneath its name — so a pairing to a named PC tells you which machine it is.</summary>
        public string PeerOs { get; init; } = "";
        public string Code { get; init; } = "";
        public string CodeDisplay { get; init; } = "";
        /// <summary>
        /// Zero when the field is absent from the payload.
        /// </summary>
        public int ConfirmWindowSecs { get; init; }
        /// <summary>
        /// True when the pairing admits this side as a guest rather than as a trusted device.
        /// </summary>
        public bool Guest { get; init; }
    }

    public sealed record PairingResult
    {
/// <summary>Identifies which of a device's concurrent pairing exchanges this outcome belongs to.</summary>
        public string PairingId { get; init; } = "";
        /// <summary>
        /// When false, Error is expected to say why and Device may be null.
        /// </summary>
        public bool Ok { get; init; }
        public TrustedDevice? Device { get; init; }
        public BeamError? Error { get; init; }
        /// <summary>Set when the other side's earlier entry for this same device was replaced by this pairing.</summary>
        public string? ReplacedDeviceId { get; init; }
        /// <summary>
        /// Set when this pairing just admitted us as a guest — the host's linked devices, right now. 
        /// </summary>
        public GuestSession? GuestSession { get; init; }
    }

public sealed record TransferOffer
    {
        public TransferInfo Transfer { get; init; } = new();
        /// <summary>
        /// Names of the items at the top of the transfer, in the order the sender gives them.
        /// </summary>
        public IReadOnlyList<string> TopLevel { get; init; } = [];
        /// <summary>
        /// True when the offer was taken without asking the user, so no prompt needs showing.
        /// </summary>
        public bool AutoAccepted { get; init; }
    }
