namespace BrivaTia.Shell;

/// <summary>State the tray icon shows: idle, sending, receiving, or waiting.</summary>
public enum TrayState { Idle, Sending, Receiving, Waiting }
