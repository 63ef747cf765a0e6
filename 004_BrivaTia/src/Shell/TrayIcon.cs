namespace BrivaTia.Shell;

/// <summary>The app's icon in the panel, shown as a StatusNotifierItem where the desktop hosts them.</summary>
public sealed class TrayIcon
{
    /// <summary>Whether the session bus has a StatusNotifierWatcher, the host a tray icon shows in.</summary>
    public static bool HostAvailable { get; private set; }

    public static async Task CheckHostAsync() =>
        HostAvailable = await Platform.Bus.HasOwnerAsync("org.kde.StatusNotifierWatcher");
}
