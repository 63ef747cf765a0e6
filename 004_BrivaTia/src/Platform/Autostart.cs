using BrivaTia.Foundation;

namespace BrivaTia.Platform;

/// <summary>Opening at login: a desktop entry in the XDG autostart folder that starts the app in the background.</summary>
public static class Autostart
{
    static string EntryPath => Path.Combine(AppInfo.ConfigHome, "autostart", AppInfo.Id + ".desktop");

    public static bool IsEnabled => File.Exists(EntryPath);

    /// <summary>Writes or removes the entry; a failure to write throws IOException or UnauthorizedAccessException.</summary>
    public static void Set(bool enabled)
    {
        if (!enabled) { File.Delete(EntryPath); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(EntryPath)!);
        // Inside a quoted Exec argument the desktop entry spec escapes ", `, $ and \ with a backslash.
        var exec = string.Concat(AppInfo.ExecutablePath.Select(c => c is '"' or '`' or '$' or '\\' ? "\\" + c : c.ToString()));
        File.WriteAllText(EntryPath,
            "[Desktop Entry]\nType=Application\nName=" + AppInfo.Name + "\nExec=\"" + exec + "\" --background\nX-GNOME-Autostart-enabled=true\n");
    }
}
