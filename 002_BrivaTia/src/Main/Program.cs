/*
 * Opens the core log with the shell's default handler, or its folder when the log doesn't exist
 * yet; a test hook receives that target instead.
 */
using System.Diagnostics;
using BrivaTia.WindowsHost;

namespace BrivaTia.Main;

public static class CoreLog
{
    internal static Action<string>? OpenForTests { get; set; }

    public static string Path => BeamPaths.CoreLog;

    public static void Open()
    {
        var target = File.Exists(Path) ? Path : System.IO.Path.GetDirectoryName(Path) ?? Path;
        if (OpenForTests is { } open)
        {
            open(target);
            return;
        }
        try
        {
            // When the log is missing, the target is its folder, which is created so the shell has
            // something to open.
            if (!File.Exists(target))
            {
                Directory.CreateDirectory(target);
            }
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
