using Tmds.DBus.Protocol;

namespace BrivaTia.Platform;

/// KDE Plasma configuration in INI form: bracketed group names such as
/// <c>[Colors:Window]</c> followed by <c>key=value</c> lines.
public sealed class KdeConfig
{
    private readonly Dictionary<string, Dictionary<string, string>> _groups = new(StringComparer.Ordinal);

    /// Reads and merges the given files in order of increasing precedence
    /// (lower-priority files first), so a later file overrides an earlier one.
    /// A missing or unreadable file is simply not part of the configuration.
    public static KdeConfig Load(IEnumerable<string> paths)
    {
        var config = new KdeConfig();
        foreach (var path in paths)
            try { if (File.Exists(path)) config.Add(File.ReadAllText(path)); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        return config;
    }

    public KdeConfig Add(string text)
    {
        Dictionary<string, string>? group = null;
        // Trim below also removes a trailing '\r', so CRLF files parse like LF ones.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[')
            {
                var close = line.LastIndexOf(']');
                // A bracket line with no closing ']' drops the current group, so the following
                // keys are ignored rather than landing in the previous group.
                if (close <= 0) { group = null; continue; }
                // A trailing `[$i]` only marks the group immutable; it is not part
                // of the group's name.
                var name = line[1..close];
                // "[General][$i]" gives "General][$i" between the outer brackets; removing the
                // last four characters leaves "General".
                if (name.EndsWith("][$i", StringComparison.Ordinal)) name = name[..^4];
                // A group seen again, in this text or a later file, is merged: its keys override
                // the earlier values.
                if (!_groups.TryGetValue(name, out group!)) _groups[name] = group = new Dictionary<string, string>(StringComparer.Ordinal);
                continue;
            }
            if (group is null) continue;
            var eq = line.IndexOf('=');
            if (eq <= 0) continue;
            var key = line[..eq].Trim();
            var bracket = key.IndexOf('[');
            // A key that starts with '[' has no name and is ignored.
            if (bracket is 0) continue;
            // `Key[country]=` is a locale variant and skipped; `Key[$e]=`/`Key[$i]=`
            // only mark expansion or immutability and are read as the plain key.
            if (bracket > 0)
            {
                if (!key.EndsWith("[$e]", StringComparison.Ordinal) && !key.EndsWith("[$i]", StringComparison.Ordinal)) continue;
                key = key[..bracket];
            }
            group[key] = line[(eq + 1)..].Trim();
        }
        return this;
    }

    public string? Get(string group, string key) =>
        _groups.TryGetValue(group, out var values) && values.TryGetValue(key, out var value) ? value : null;
}

/// Light/dark and panel-foreground decisions for a KDE Plasma session, derived
/// from the configuration alone. Every decision is a pure function of its
/// inputs — no display, session or environment access — so the whole theme
/// model is testable as data.
public static class DesktopAppearance
{
    public static readonly (byte R, byte G, byte B) BreezeLightText = (35, 38, 41);
    public static readonly (byte R, byte G, byte B) BreezeDarkText = (252, 252, 252);

    /// The freedesktop portal <c>color-scheme</c> value: 1 prefers dark, 2 prefers
    /// light; anything else carries no information.
    public static bool? FromColorScheme(long value) => value switch
    {
        1 => true,
        2 => false,
        _ => null,
    };

    /// A Plasma colour value: comma-separated KDE RGB (an optional fourth alpha
    /// field is ignored) or browser-style #RRGGBB. Invalid values are absent,
    /// never clamped or approximated.
    public static (byte R, byte G, byte B)? ParseColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        // "#FF8000" gives (255, 128, 0). "#FFF" or any length other than 7 is absent.
        if (value[0] == '#')
            return value.Length is 7 && int.TryParse(value.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var hex)
                ? ((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex) : null;
        // "239,240,241" and "239,240,241,255" both give (239, 240, 241). A channel outside 0..255,
        // like "256", makes the whole value absent.
        var parts = value.Split(',');
        if (parts.Length is not (3 or 4)) return null;
        var channels = new byte[3];
        for (var i = 0; i < 3; i++)
            if (!byte.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out channels[i])) return null;
        return (channels[0], channels[1], channels[2]);
    }

    /// Integer luma on the 0..255 scale; below 192 counts as dark.
    public static bool IsDark((byte R, byte G, byte B) color) =>
        (color.R * 11 + color.G * 16 + color.B * 5) / 32 < 192;

    /// The session's appearance, or nothing when the configuration names none. The
    /// window-background colour wins; the colour-scheme *name* is only a fallback.
    public static bool? IsDarkFromKdeGlobals(KdeConfig kdeglobals)
    {
        if (ParseColor(kdeglobals.Get("Colors:Window", "BackgroundNormal")) is { } color) return IsDark(color);
        // Only reached when BackgroundNormal is missing or unparseable. The name match is
        // case-insensitive, so "BreezeDark" counts as dark.
        return kdeglobals.Get("General", "ColorScheme") is { Length: > 0 } scheme
            ? scheme.Contains("dark", StringComparison.OrdinalIgnoreCase) : null;
    }

    /// The Plasma style: <c>name</c> in <c>plasmarc [Theme]</c>, or <c>default</c>.
    public static string PlasmaStyle(KdeConfig plasmarc) => plasmarc.Get("Theme", "name") is { Length: > 0 } name ? name : "default";

    /// The brand/header foreground: Plasma's widget foreground for the appearance in
    /// use first (a widget style may redefine the Breeze tokens, decoupling it from
    /// <c>kdeglobals</c>), then <c>kdeglobals</c>, then Breeze's own light/dark text.
    public static (byte R, byte G, byte B) PanelForeground(KdeConfig? styleColors, KdeConfig kdeglobals, bool dark) =>
        ParseColor(styleColors?.Get("Colors:Window", "ForegroundNormal"))
        ?? ParseColor(kdeglobals.Get("Colors:Window", "ForegroundNormal"))
        ?? (dark ? BreezeDarkText : BreezeLightText);

    /// Whether the desktop is KDE, from the freedesktop <c>XDG_CURRENT_DESKTOP</c>
    /// colon-separated list (e.g. <c>ubuntu:GNOME</c>), compared case-insensitively.
    public static bool IsKde(string? currentDesktop) =>
        (currentDesktop ?? "").Split(':').Any(static desktop => desktop.Equals("KDE", StringComparison.OrdinalIgnoreCase));
}

/// Reveals a file or folder in the desktop's file manager, falling back to the
/// portal and then to opening the containing folder.
public sealed class FileManager(IDesktopOpener desktop)
{
    /// Opens the OS file manager with the item selected, once per call.
    public static Task ShowItemAsync(Avalonia.Controls.TopLevel anchor, string path) => Shared.RevealAsync(path);

    public async Task<RevealResult> RevealAsync(string path)
    {
        // A relative path is refused, not resolved against the working directory.
        if (!Path.IsPathFullyQualified(path)) return RevealResult.NotFound;
        // The trailing separator is dropped so "/a/b/" reveals as "/a/b", and its parent is "/a",
        // not "/a/b".
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var isFile = File.Exists(path);
        if (!isFile && !Directory.Exists(path)) return RevealResult.NotFound;

        try
        {
            await desktop.ShowItemsAsync(ThumbnailCache.FileUri(path, false));
            return RevealResult.ShownInFileManager;
        }
        catch (Exception) { }

        // The portal step needs a file to open a handle on, so folders go straight to xdg-open.
        if (isFile)
        {
            try
            {
                await desktop.OpenDirectoryAsync(path);
                return RevealResult.FolderOpenedByPortal;
            }
            catch (Exception) { }
        }
        try
        {
            // For "/" GetDirectoryName returns null, so the root itself is opened.
            await desktop.OpenFolderAsync(Path.GetDirectoryName(path) ?? path);
            return RevealResult.FolderOpened;
        }
        catch (Exception) { return RevealResult.Failed; }
    }

    public static FileManager Shared { get; } = new(new DesktopOpener());
}

/// Real desktop machinery: the freedesktop file manager and portal over D-Bus,
/// and xdg-open started without a shell.
public sealed class DesktopOpener : IDesktopOpener
{
    /// <summary>
    /// The signature "ass" is an array of URIs plus a startup id, sent empty.
    /// </summary>
    public Task ShowItemsAsync(string uri) => Bus.CallAsync(
        "org.freedesktop.FileManager1", "/org/freedesktop/FileManager1", "org.freedesktop.FileManager1",
        "ShowItems", "ass", (ref MessageWriter w) => { w.WriteArray(new[] { uri }); w.WriteString(""); });

    public async Task OpenDirectoryAsync(string file)
    {
        // The share flags keep the open handle from blocking other readers, writers or deletion.
        // The handle stays open until the portal call returns.
        using var handle = File.OpenHandle(file, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, FileOptions.None);
        var options = new Dictionary<string, VariantValue>();
        // The empty string is the parent-window identifier. The reply is the request's object
        // path, read only to complete the call.
        await Bus.CallAsync("org.freedesktop.portal.Desktop", "/org/freedesktop/portal/desktop",
            "org.freedesktop.portal.OpenURI", "OpenDirectory", "sha{sv}",
            (ref MessageWriter w) => { w.WriteString(""); w.WriteHandle(handle); w.WriteDictionary(options); },
            (m, _) => m.GetBodyReader().ReadObjectPathAsString());
    }

    public async Task OpenFolderAsync(string folder)
    {
        // Waits up to ten seconds; a nonzero exit is a failure, a slow opener is not.
        var start = new System.Diagnostics.ProcessStartInfo("xdg-open") { UseShellExecute = false };
        // With no shell and a single argument, spaces or shell characters in the folder name reach
        // xdg-open literally.
        start.ArgumentList.Add(folder);
        using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("xdg-open did not start");
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            await process.WaitForExitAsync(wait.Token);
            if (process.ExitCode != 0) throw new InvalidOperationException($"xdg-open ended with {process.ExitCode}");
        }
        catch (OperationCanceledException) { }
    }
}
