namespace BrivaTia.Shell;

/// <summary>The window a start shows: the main one, settings, the main one once the core is up, or none.</summary>
public enum StartupWindow { Show, Settings, WhenReady, None }
