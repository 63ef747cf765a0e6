namespace BrivaTia.Client;

/// <summary>Core process lifecycle.</summary>
public enum CoreState { Stopped, Starting, Ready, Restarting, Failed }

/// <summary>Dominant lifecycle state for the client's one visible state machine. The remaining
/// fields of an Activity are additional facts, never a second state engine or a guess.</summary>
public enum ActivityState { Unknown, Idle, Transferring, WaitingForDevice, NeedsAttention }

/// <summary>
/// Unknown leads each of these enums, so a zero default or an unrecognised wire value is never
/// mistaken for a real state.
/// </summary>
public enum TransferState
{
    Unknown, WaitingForDevice, CheckingAvailability, Connecting, AwaitingAcceptance,
    Transferring, Paused, Resuming, VerifyingIntegrity, Completed, DirectUnavailable,
    NeedsAttention, Cancelled, Failed, PreparingClipboard,
}

public enum TransferDirection { Unknown, Send, Receive }

public enum PairingRole { Unknown, Inviter, Joiner }

public enum PairingState { Unknown, Connecting, AwaitingPairingApproval, VerifyingDeviceIdentity, Completed, Failed }

/// <summary>Path-specific availability, never a single device status.</summary>
public enum Reachability { Unknown, LocalDirect, InternetDirect, NotReachable }

public enum ConnectState { Unknown, Looking, Connecting, Connected, Disconnected, Failed }

/// <summary>
/// Path kinds describe how a connection got through; Unknown is kept apart from every real path.
/// </summary>
public enum PathKind { Unknown, Lan, Ipv6Direct, Ipv4Direct, HolePunched }

public enum EntryPath { Unknown, Lan, Invitation, Code }

public enum LastStatus { Unknown, Connected, Unreachable, IdentityMismatch, NotTrusted }

/// <summary>How we get traffic in. A port the router opened (NAT-PMP) is the same way as the
/// user's own forwarded one for this product: direct, addresses reachable.</summary>
public enum PortMappingState
{
    /// <summary>
    /// Mapped counts as direct reachability, just like a port the user forwarded by hand.
    /// </summary>
    Unknown, Off, Asking, Mapped, Unsupported, BehindAnotherNat, Failed,
}

/// <summary>Kind of a dashboard text item: plain text or a link.</summary>
public enum TextKind { Unknown, Text, Link }

/// <summary>
/// Default defers to the receiver's general setting, while Ask and Auto override it for one device.
/// </summary>
public enum ReceivePolicy { Unknown, Default, Ask, Auto }

public static class TextLimits
{
    /// <summary>
    /// Text limit in bytes, not characters: 262,144 bytes is 256 KiB, so multi-byte text holds
    /// fewer characters.
    /// </summary>
    public const int MaxBytes = 262_144;
    /// <summary>Largest clipboard send accepted, in bytes.</summary>
    public const long ClipboardMaxBytes = 64L * 1024 * 1024;
}

/// <summary>
/// Unknown leaves the choice to the core; the other three decide what happens when a received name
/// already exists.
/// </summary>
public enum CollisionRule { Unknown, Rename, Skip, Overwrite }

/// <summary>Why a would-be receive is held for this PC instead of accepted on its own. Mirrors the
/// core's wire words; Policy is the receiver's own general setting, DevicePolicy that device's.
/// Anything the core adds later lands in Unknown rather than being forced into the wrong answer.</summary>
public enum AskReason { Unknown, Policy, DevicePolicy, Guest, NoFolder, OverSizeLimit, OverBudget }

/// <summary>
/// Says which side acted, the local user or the peer.
/// </summary>
public enum Actor { Unknown, Local, Peer }

/// <summary>
/// Categories are for grouping history; Text and Links sit apart from file kinds.
/// </summary>
public enum HistoryCategory { Unknown, Images, Documents, Audio, Video, Folders, OtherFiles, Text, Links }

/// <summary>The kind a history item was recorded as.</summary>
public enum HistoryKind { Unknown, Files, Text, Link }

/// <summary>How a guest reached the host: a typed invitation word, a pasted ticket, or nearby.</summary>
public enum GuestVia { Unknown, Code, Text, Nearby }

/// <summary>
/// Interrupted is its own state, apart from an ended session, which is reported through GuestEnd.
/// </summary>
public enum GuestState
{
    Unknown, Connecting, Ready, Transferring, Interrupted,
}

public enum GuestRole { Unknown, Host, Guest }

/// <summary>
/// Only files and text are transfer kinds; a link travels as text.
/// </summary>
public enum TransferKind { Unknown, Files, Text }

/// <summary>Where a recorded item came from. <see cref="Clipboard"/> is the same received file set as
/// any other, told apart so the page can name it a copy rather than a received transfer: it was placed
/// on the clipboard locally and was never transmitted.</summary>
public enum TransferOrigin { Unknown, Clipboard }
