using System;
using System.IO;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;

namespace BrivaTia.ViewModels;

/// <summary>Stable error codes to text the person can act on.</summary>
public static class ErrorText
{
    /// <summary>
    /// The device name only fills in messages that mention a device. Codes about files take the
    /// name from the error's own message instead.
    /// </summary>
    public static string For(BeamError error, string? device = null)
    {
        // A missing device name is formatted as an empty string, so every message here still
        // formats.
        var name = device ?? "";
        // Each code maps to one message. Codes not listed here, including any the core adds later,
        // fall through to the generic secure-connection text. Integrity failures pass an empty
        // name, so that message never names the device.
        return error.Code switch
        {
            "unreachable" or "timeout" => Strings.Format("error.unreachable", name),
            "peer_not_there" => Strings.Get("error.code.peerNotThere"),
            "identity_mismatch" => Strings.Format("error.identity", name),
            "not_trusted" => Strings.Format("attention.notTrusted", name),
            "pairing_rejected" => Strings.Format("enter.rejected", name),
            "pairing_closed" => Strings.Get("error.pairingClosed"),
            "code_unavailable" or "invalid_code"
                or "code_expired" or "wrong_code" => Strings.Get("error.code.invalid"),
            "rate_limited" => TooManyAttempts(),
            "declined" => Strings.Format("attention.declined", name),
            "cancelled_by_peer" => Strings.Format("error.pairing.cancelled", name),
            "integrity" => Strings.Format("error.verify", ""),
            "version_unsupported" => Strings.Format("error.version", name),
            // Only the file's name is shown, not the sender's path.
            "source_changed" => Strings.Format("attention.changed", NameIn(error)),
            "source_missing" => Strings.Format("attention.missing", NameIn(error)),
            "expired" => Strings.Format("attention.expired", name),
            "no_space" => Strings.Format("error.noSpace.receiver", name),
            "connection_lost" => Strings.Format("error.interrupted", name),
            "key_store_unavailable" => Strings.Get("error.keystore"),
            "key_missing" => Strings.Get("error.keyMissing"),
            "cancelled" => Strings.Get("state.cancelled"),
            "pairing_service_off" => Strings.Get("error.service.off"),
            "not_supported" or "pairing_service_unavailable" => Strings.Get("error.service.unreachable"),
            "no_pair_secret" => Strings.Get("device.connect.pairAgain"),
            "core_unavailable" or "core_missing"
                or "core_crashed" or "core_timeout" => Strings.Get("error.core"),
            "already_running" => Strings.Get("error.alreadyRunning"),
            "too_large" => Strings.Get("text.tooLong"),
            "unsupported_by_peer" => Strings.Format("text.peerTooOld", name),
            "withdrawn_by_peer" => Strings.Format("transfer.withdrawn", name),
            _ => Strings.Format("error.secure", name),
        };
    }

    /// <summary>The base name out of an error's path, for the notice that names only what it is about.</summary>
    private static string NameIn(BeamError error)
    {
        var message = error.Message;
        // Only a rooted path yields a name, and a relative or empty message gives "". The trailing
        // slash is trimmed because GetFileName on "/a/b/" returns "", while on "/a/b" it returns
        // "b".
        return !string.IsNullOrEmpty(message) && Path.IsPathRooted(message) ? Path.GetFileName(message.TrimEnd('/')) : "";
    }

    /// <summary>The wording for a caller that has been turned away for a while.</summary>
    public static string TooManyAttempts() =>
        Strings.Format("error.pairing.tooManyAttempts", Formats.TimeLeft(60));

    /// <summary>The title of the screen the core could not be started on.</summary>
    public static string CoreTitle => Strings.Get("error.unexpected.title");

    /// <summary>The reason the core could not be started on, in words that say what to do about it.</summary>
    public static string Core(BeamError? error) => (error?.Code) switch
    {
        "key_store_unavailable" => Strings.Get("error.keystore"),
        "key_missing" => Strings.Get("error.keyMissing"),
        "core_missing" => Strings.Get("error.core.missing"),
        "core_crashed" or "core_timeout" or "core_unavailable" => Strings.Get("error.core"),
        "version_unsupported" => Strings.Get("error.core.version"),
        "already_running" => Strings.Get("error.alreadyRunning"),
        _ => Strings.Get("error.core"),
    };

    /// <summary>
    /// What a window covered by the core-unavailable screen says, by the phase the core is in.
    /// </summary>
    public static (string? Title, string Text) Of(CorePhase phase, BeamError? error) => phase switch
    {
        CorePhase.Failed => (CoreTitle, Core(error)),
        CorePhase.Stopped => (null, Strings.Get("error.core")),
        CorePhase.KeyStoreWaiting => (Strings.Get("core.keyStoreWaiting"), Strings.Get("core.keyStoreWaiting.hint")),
        _ => (null, Strings.Get("core.starting")),
    };
}
