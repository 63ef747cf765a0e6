/*
 * Gathers the error words as string constants, each a lower-case snake_case word, so callers raise
 * and compare errors by a shared name instead of a repeated literal. ProcessDaemonHost passes two
 * of them to BeamException when the core cannot be launched.
 */
namespace BrivaTia.Client;

/// <summary>
/// Being const, each value is compiled into the code that uses it, so changing a word here means
/// rebuilding every assembly that depends on it.
/// </summary>
public static class ErrorCodes
{
    public const string InvalidRequest = "invalid_request";
    public const string NotFound = "not_found";
    public const string Unreachable = "unreachable";
    public const string IdentityMismatch = "identity_mismatch";
    public const string NotTrusted = "not_trusted";
    public const string PairingClosed = "pairing_closed";
    public const string PairingRejected = "pairing_rejected";
    public const string RateLimited = "rate_limited";
    public const string Declined = "declined";
    public const string Cancelled = "cancelled";
    public const string CancelledByPeer = "cancelled_by_peer";
    public const string Integrity = "integrity";
    public const string UnsafePath = "unsafe_path";
    public const string Protocol = "protocol";
    public const string VersionUnsupported = "version_unsupported";
    public const string Io = "io";
    public const string SourceChanged = "source_changed";
    public const string ConnectionLost = "connection_lost";
    public const string Timeout = "timeout";
    public const string Busy = "busy";
    public const string KeyStoreUnavailable = "key_store_unavailable";
    public const string KeyMissing = "key_missing";
    public const string Internal = "internal";
    public const string SourceMissing = "source_missing";
    public const string Expired = "expired";
    public const string NoSpace = "no_space";
    public const string AlreadyRunning = "already_running";
    public const string NoPairSecret = "no_pair_secret";
    public const string UnsupportedByPeer = "unsupported_by_peer";
    /// <summary>A message past the size the transport carries. Receiving this means to shorten the text,
    /// not to send the file instead: big content arrives as a file, small content does not.</summary>
    public const string TooLarge = "too_large";
    public const string WrongPurpose = "wrong_purpose";
    public const string WithdrawnByPeer = "withdrawn_by_peer";
    public const string PairingServiceOff = "pairing_service_off";
    public const string PairingServiceUnavailable = "pairing_service_unavailable";
    public const string InvalidCode = "invalid_code";
    public const string CodeUnavailable = "code_unavailable";
    public const string CodeExpired = "code_expired";
    public const string WrongCode = "wrong_code";
    public const string PeerNotThere = "peer_not_there";
    /// <summary>
    /// Raised by ProcessDaemonHost.Start before anything is launched, when no file exists at the
    /// launch path; the message pairs the bare file name with the full path.
    /// </summary>
    public const string CoreMissing = "core_missing";
    /// <summary>
    /// Raised when Process.Start returns false, after the data directory has already been created;
    /// a start that throws instead surfaces its own exception, not this code.
    /// </summary>
    public const string CoreUnavailable = "core_unavailable";
    public const string CoreCrashed = "core_crashed";
    public const string CoreTimeout = "core_timeout";
    public const string NotSupported = "not_supported";

    /// <summary>
    /// PairAgain is the same constant as NoPairSecret, so a match on either name sees the one value
    /// "no_pair_secret"; code that still names it gets a compiler warning, not an error.
    /// </summary>
    [Obsolete("Use NoPairSecret")]
    public const string PairAgain = NoPairSecret;
}
