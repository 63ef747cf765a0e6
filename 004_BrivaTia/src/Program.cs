using Avalonia;
using BrivaTia.Foundation;
using System;

namespace BrivaTia;

internal static class Program {
    [STAThread]
    public static int Main(string[] args) {
        // Checked before the bus and settings are touched, so asking for the version never
        // connects, claims or starts anything.
        if (Array.Exists(args, a => a == "--version")) {
            Console.WriteLine($"{"BrivaTia"} {AppInfo.Version} ({AppInfo.Build})");
            return 0;
        }
        var uiTestIndex = Array.IndexOf(args, "--ui-testing");
        var uiTesting = uiTestIndex >= 0;
        if (uiTesting) {
            // The harness passes a folder of its own, so the test starts with defaults and still
            // can't move or forget what a person set here.
            var given = uiTestIndex + 1 < args.Length && !args[uiTestIndex + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[uiTestIndex + 1]
                : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brivatia-uitest-" + Environment.ProcessId);
            // A value after the flag is taken as the folder only if it doesn't start with "--".
            // For example, "--ui-testing /tmp/x" gives "/tmp/x/settings", and a bare flag gets a
            // temp folder named by process id.
            Preferences.UseFolder(System.IO.Path.Combine(given, "settings"));
        }
        // No bus means no tray and no notification, and everything a person has to do then ends in
        // an open window. So come up anyway.
        bool connected;
        try {
            Platform.Bus.ConnectAsync().GetAwaiter().GetResult();
            connected = true;
        } catch (Exception ex) {
            Console.Error.WriteLine("No D-Bus session bus (" + ex.Message + "): no single instance, no tray, no notifications.");
            connected = false;
        }
        // The first match wins in this order, so "--quit --settings" means quit. No flag means
        // show.
        var command = args.Contains("--quit") ? "quit"
            : args.Contains("--settings") ? "settings"
            : args.Contains("--background") ? "background"
            : "show";
        // A test run never claims the single instance, so it neither hands off to a copy that is
        // already running nor blocks one.
        if (connected && !uiTesting) {
            Platform.SingleInstance? guard;
            try {
                // A null guard, or a claim that throws, means another copy holds it. The command
                // goes there, and this process exits with 0, or 1 if sending fails.
                guard = Platform.SingleInstance.TryClaimAsync(c => App.Current?.HandleCommand(c)).GetAwaiter().GetResult();
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                guard = null;
            }
            if (guard == null) {
                try {
                    Platform.SingleInstance.SendAsync(command).GetAwaiter().GetResult();
                } catch (Exception ex) {
                    Console.Error.WriteLine(ex.Message);
                    return 1;
                }
                return 0;
            }
        }
        // Asked for only to be handed on, and there's no one to hand it to: say so rather than
        // starting a whole second instance that was never asked for.
        if (command == "quit")
            return 0;
        if (connected) {
            // Any failure here is swallowed, and the app starts anyway.
            try { Shell.TrayIcon.CheckHostAsync().GetAwaiter().GetResult(); } catch { }
        }
        App.StartCommand = command;
        App.UiTesting = uiTesting;
        App.Arguments = args;
        // With OnExplicitShutdown, closing the last window doesn't end the process.
        var code = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);

        if (App.RestartRequested) {
            // The bus is left before the replacement process is started.
            Platform.Bus.Disconnect();
            var child = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppInfo.ExecutablePath) { UseShellExecute = false });
            if (child == null)
                return code;
            child.Dispose();
        }
        return code;
    }

    public static Avalonia.AppBuilder BuildAvaloniaApp() =>
        Avalonia.AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Avalonia.X11PlatformOptions { WmClass = "com.belsarel.BrivaTia" })
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);
}
