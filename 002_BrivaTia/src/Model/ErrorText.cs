using BrivaTia.Client;
using BrivaTia.Foundation;

namespace BrivaTia.Model;

/// <summary>
/// Every failure code, turned into its sentence in the caller's own vocabulary.
/// The core names the
/// machine; the caller composes the machine's name and requests the text. An
/// unhandled code reads <c>error.secure</c> in the same vocabulary, never the
/// code itself, never English.
/// </summary>
public static class ErrorText
{
    /// <summary>
    /// One code is phrased here rather than for the UI at all: when the core
    /// itself was too old to drive (<c>version_unsupported</c> over the pipe in
    /// v1) there is no UI version either, so the words belong to whoever met it.
    /// </summary>
    public static string ForCore(BeamError error) =>
        error.Code == "version_unsupported" ? T.Get("error.core.version") : For(error);

    /// <summary>
    /// A null device becomes an empty string, so the sentences that name a device still format.
    /// </summary>
    public static string For(BeamError error, string? device = null)
    {
        // Every code that takes a device name receives this value, even when it is empty.
        var named = device ?? "";
        return error.Code switch
        {
            "unreachable" or "timeout" => T.Format("error.unreachable", named),
            "identity_mismatch" => T.Format("error.identity", named),
            "not_trusted" => T.Format("attention.notTrusted", named),
            "pairing_rejected" => T.Format("enter.rejected", named),
            "pairing_closed" => T.Get("error.pairingClosed"),
            "rate_limited" => T.Format("error.pairing.tooManyAttempts", ""),
            "declined" => T.Format("attention.declined", named),
            "withdrawn_by_peer" => T.Format("transfer.withdrawn", named),
            "wrong_purpose" => T.Get("guest.wrongPurpose"),
            "unsupported_by_peer" => T.Format("text.peerTooOld", named),
            "too_large" => T.Get("text.tooLong"),
            "cancelled_by_peer" => T.Format("error.pairing.cancelled", named),
            "integrity" => T.Format("error.verify", ""),
            "version_unsupported" => T.Format("error.version", named),
            // A file that stopped being there or changed before the bytes came
            // (core: source_changed).
            "source_changed" => T.Format("attention.changed", ""),
            "connection_lost" => T.Format("error.interrupted", named),
            "key_store_unavailable" => T.Get("error.keystore"),
            "key_missing" => T.Get("error.keyMissing"),
            // Noticed between transfers (core: cancelled), which costs nothing:
            // no transfer was ever in flight to be cancelled.
            "cancelled" => T.Get("state.cancelled"),
            "not_supported" or "pairing_service_unavailable" =>
                T.Get("error.service.unreachable"),
            "pairing_service_off" => T.Get("error.service.off"),
            "code_unavailable" or "invalid_code" or "wrong_code" => T.Get("error.code.invalid"),
            "code_expired" => T.Get("code.expired"),
            "peer_not_there" => T.Format("error.code.peerNotThere", named),
            // A sending peer who has forgotten you cannot reconnect (core v2):
            // route to pairing again, not to an answer they cannot give.
            "no_pair_secret" => T.Get("device.connect.pairAgain"),
            // The peer's disk cannot take it (core: no_space).
            "no_space" => T.Format("error.noSpace.receiver", named),
            "already_running" => T.Get("error.alreadyRunning"),
            // A send item that has gone from where it was — what the log's
            // redacted path was, said to its owner (core: source_missing).
            "source_missing" => T.Format("attention.missing", ""),
            // The grant was accepted but the rendezvous room is gone before
            // either side met (core: expired).
            "expired" => T.Format("attention.expired", named),
            // Host-raised (the core never knew the pipe):
            "core_missing" => T.Get("error.core.missing"),
            "core_unavailable" or "core_crashed" or "core_timeout" => T.Get("error.core"),
            _ => T.Format("error.secure", named),
        };
    }
}
