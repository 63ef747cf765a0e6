/*
 * Keeps two shared values, IsDark and PanelForeground, and raises Changed whenever a recompute
 * alters either. StartAsync runs once: it computes from files and the platform palette, reads the
 * portal color-scheme once, recomputes, then subscribes to the portal's SettingChanged signal.
 * Palette changes, portal signals and, on KDE, edits to kdeglobals or plasmarc in the config home
 * all lead to Update on the UI thread. File events pass through a 400 ms debounce first. The
 * portal answer lives in s_portalDark and outranks the KDE and palette rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Tmds.DBus.Protocol;

namespace BrivaTia.Platform;

// Dark/light and panel foreground for the chrome and the tray/panel surface.
// Dark/light follows the portal color-scheme key, then kdeglobals on KDE, then
// the platform palette. On KDE the panel foreground comes from the Plasma
// style's colors file; elsewhere it follows dark/light.
public static class SystemAppearance
{
    const string PortalService = "org.freedesktop.portal.Desktop";
    const string PortalPath = "/org/freedesktop/portal/desktop";
    const string SettingsInterface = "org.freedesktop.portal.Settings";
    const string AppearanceNamespace = "org.freedesktop.appearance";

    public static bool IsKde { get; } = DesktopAppearance.IsKde(
        Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"));

    public static bool IsDark { get; private set; }
    /// <summary>
    /// This is the starting value, so the first Update raises Changed only if the computed state
    /// differs from light mode with this color.
    /// </summary>
    public static Color PanelForeground { get; private set; } =
        Color.FromRgb(0x23, 0x26, 0x29);
    public static event Action? Changed;

    /// <summary>
    /// Null means the portal gave no usable answer, so Update falls through to kdeglobals and then
    /// the palette.
    /// </summary>
    static bool? s_portalDark;
    static bool s_started;
    static FileSystemWatcher? s_watcher;
    static IDisposable? s_signal;

    public static async Task StartAsync()
    {
        // A second call returns at once, so handlers and the watcher are attached only once.
        if (s_started) { return; }
        s_started = true;
        // Computing before the portal read gives a usable state even if the portal call is slow or
        // fails.
        Update();

        Application.Current?.PlatformSettings?.ColorValuesChanged += (_, _) =>
            Dispatcher.UIThread.Post(Update);

        WatchKdeFiles();

        try { s_portalDark = DesktopAppearance.FromColorScheme(await ReadColorSchemeAsync()); }
        catch { /* no portal, or no settings backend: stay on the palette rule */ }
        Update();

        try
        {
            s_signal = await Bus.Session.WatchSignalAsync(
                PortalService, PortalPath, SettingsInterface, "SettingChanged",
                (Message m, object? _) =>
                {
                    var r = m.GetBodyReader();
                    return (ns: r.ReadString(), key: r.ReadString(), value: r.ReadVariantValue());
                },
                (System.Exception? error, (string ns, string key, VariantValue value) setting) =>
                {
                    if (error is not null || setting.ns != AppearanceNamespace ||
                        setting.key != "color-scheme") { return; }
                    bool? dark = null;
                    // A value that cannot be read as an integer leaves dark null, which clears any
                    // earlier portal answer and hands the decision back to the fallback rules.
                    try { dark = DesktopAppearance.FromColorScheme(Bus.AsInt64(setting.value)); }
                    catch (InvalidCastException) { /* the signal backend tagged this value */ }
                    // State changes are posted to the UI thread, where every other Update also
                    // runs.
                    Dispatcher.UIThread.Post(() =>
                    {
                        s_portalDark = dark;
                        Update();
                    });
                }, null, false, ObserverFlags.None);
        }
        catch { /* no portal desktop on this session */ }
    }

    // -> error org.freedesktop.DBus.Error.UnknownMethod on backends without ReadOne.
    static async Task<long> ReadColorSchemeAsync()
    {
        try
        {
            return Bus.AsInt64(await Bus.CallAsync<VariantValue>(
                PortalService, PortalPath, SettingsInterface, "ReadOne", "ss",
                (ref MessageWriter w) =>
                {
                    w.WriteString(AppearanceNamespace);
                    w.WriteString("color-scheme");
                },
                (Message m, object? _) => m.GetBodyReader().ReadVariantValue()));
        }
        catch (DBusErrorReplyException)
        {
            // Any D-Bus error reply from ReadOne falls back to the older Read method; a failure
            // here reaches the catch in StartAsync.
            return Bus.AsInt64(await Bus.CallAsync<VariantValue>(
                PortalService, PortalPath, SettingsInterface, "Read", "ss",
                (ref MessageWriter w) =>
                {
                    w.WriteString(AppearanceNamespace);
                    w.WriteString("color-scheme");
                },
                (Message m, object? _) => m.GetBodyReader().ReadVariantValue()));
        }
    }

    static void WatchKdeFiles()
    {
        if (!IsKde) { return; }
        try
        {
            var dir = ConfigHome();
            // Without an existing config directory no watcher is made, and KDE file edits go
            // unnoticed until another trigger runs Update.
            if (!Directory.Exists(dir)) { return; }
            s_watcher = new FileSystemWatcher(dir)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            };
            void kdeEvent(object? _, FileSystemEventArgs e)
            {
                // Only the two files that Update reads trigger a refresh; other files in the
                // directory are ignored.
                if (e.Name is "kdeglobals" or "plasmarc")
                { Dispatcher.UIThread.Post(() => Settle()); }
            }
            s_watcher.Changed += kdeEvent;
            s_watcher.Created += kdeEvent;
            // Editors that save by rename emit the theme file's own name.
            s_watcher.Renamed += (_, e) => kdeEvent(null, e);
            s_watcher.EnableRaisingEvents = true;
        }
        catch (Exception e) when (
            e is IOException or System.UnauthorizedAccessException
              or ArgumentException or PlatformNotSupportedException)
        { s_watcher = null; }
    }

    static DispatcherTimer? s_settle;
    static void Settle()
    {
        // The timer is created once, on first use, and each tick stops it, so Update runs a single
        // time per burst.
        s_settle ??= new(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background, (_, _) =>
        {
            s_settle!.Stop();
            Update();
        });
        s_settle.Stop(); // SystemSettings moves the file several times per apply
        // Restarting on every event makes Update run 400 ms after the last one: five events 100 ms
        // apart, at 0 to 400 ms, give one Update at about 800 ms.
        s_settle.Start();
    }

    static void Update()
    {
        // kdeglobals is loaded only on KDE; elsewhere globals stays null and the KDE rule is
        // skipped.
        var globals = IsKde ? KdeConfig.Load(ConfigFiles("kdeglobals")) : null;
        // The order is portal answer, then kdeglobals, then the palette. With no Application the
        // final comparison yields false, so the result is light.
        bool dark = s_portalDark
            ?? (globals is not null ? DesktopAppearance.IsDarkFromKdeGlobals(globals) : null)
            ?? Application.Current?.PlatformSettings?.GetColorValues()
                .ThemeVariant == PlatformThemeVariant.Dark;

        var panel = IsKde
            ? DesktopAppearance.PanelForeground(PlasmaStyleColors(), globals, dark)
            : dark ? DesktopAppearance.BreezeDarkText : DesktopAppearance.BreezeLightText;
        var panelColor = Color.FromRgb(panel.R, panel.G, panel.B);

        // Changed fires only on an actual difference, so repeated triggers with the same theme
        // stay silent.
        if (dark == IsDark && panelColor == PanelForeground) { return; }
        IsDark = dark;
        PanelForeground = panelColor;
        Changed?.Invoke();
    }

    static KdeConfig? PlasmaStyleColors()
    {
        var style = DesktopAppearance.PlasmaStyle(KdeConfig.Load(ConfigFiles("plasmarc")));
        // A style name holding a slash or ".." is rejected, which keeps the combined path one
        // directory under desktoptheme.
        if (style.Contains('/') || style.Contains("..", StringComparison.Ordinal)) { return null; }
        // DataDirs yields the user data home first, so a user theme is found before a system one.
        foreach (var dataDir in DataDirs())
        {
            string colors = Path.Combine(dataDir, "plasma", "desktoptheme", style, "colors");
            if (File.Exists(colors)) { return KdeConfig.Load(new List<string> { colors }); }
            // A user theme shadows the system one even when its colors file is
            // missing.
            if (Directory.Exists(Path.GetDirectoryName(colors))) { return null; }
        }
        return null;
    }

    static string ConfigHome()
    {
        var home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        return !string.IsNullOrEmpty(home)
            ? home
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
    }

    static IEnumerable<string> ConfigFiles(string name)
    {
        var dirs = Environment.GetEnvironmentVariable("XDG_CONFIG_DIRS") is { Length: > 0 } raw
            ? raw.Split(':', StringSplitOptions.RemoveEmptyEntries)
            : new[] { "/etc/xdg" };
        // Files come lowest priority first: with XDG_CONFIG_DIRS=/a:/b the order is /b/name,
        // /a/name, and the config home file last. When the variable is unset or empty, /etc/xdg is
        // used.
        foreach (var d in Enumerable.Reverse(dirs))
        { yield return Path.Combine(d, name); }
        yield return Path.Combine(ConfigHome(), name);
    }

    static IEnumerable<string> DataDirs()
    {
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        yield return !string.IsNullOrEmpty(home)
            ? home
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "share");
        // When XDG_DATA_DIRS is unset or empty, the two standard system data directories are used.
        var dirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS") is { Length: > 0 } raw
            ? raw
            : "/usr/local/share:/usr/share";
        foreach (var d in dirs.Split(':', StringSplitOptions.RemoveEmptyEntries))
        { yield return d; }
    }
}
