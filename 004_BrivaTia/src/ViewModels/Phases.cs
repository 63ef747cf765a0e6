namespace BrivaTia.ViewModels;

/// <summary>Where the Core stands, as the window shows it.</summary>
public enum CorePhase { Stopped, Starting, KeyStoreWaiting, Restarting, Ready, Failed, Idle, Mismatched, Reconnecting }

/// <summary>What the main window is showing.</summary>
public enum Section { Devices, Transfers, Active, Queued, Completed, NeedsAttention, History }

/// <summary>How a device can be reached, as a row says it.</summary>
public enum Reach { Checking, LocalDirect, InternetDirect, NotReachable, Unpaired, Unknown }
