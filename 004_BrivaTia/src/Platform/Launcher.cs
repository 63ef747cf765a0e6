using Tmds.DBus.Protocol;

namespace BrivaTia.Platform;

/// <summary>
/// Opening what a command line hands the application: a web link through the desktop portal's
/// <c>OpenURI</c>, a file through the portal's <c>OpenFile</c>, and a directory, or anything the portal
/// would not take, with <c>xdg-open</c>.
/// </summary>
public sealed class Launcher
{
    readonly IDesktopLauncher _desktop;

    public Launcher(IDesktopLauncher desktop) => _desktop = desktop;

    /// <summary>The one the application shares, talking to the desktop over the session bus.</summary>
    public static Launcher Shared { get; set; } = new(new DesktopLauncher());

    /// <summary>
    /// Only an absolute <c>http</c> or <c>https</c> address with a host is handed to the desktop; a file
    /// or UNC address never is.
    /// </summary>
    public static bool IsWebAddress(Uri? uri) => uri is
    {
        // Every condition must hold, so a relative URI, another scheme, or an empty host is
        // refused before the desktop is asked.
        IsAbsoluteUri: true,
        Scheme: "http" or "https",
        Host.Length: > 0,
        IsFile: false,
        IsUnc: false,
    };

    /// <summary>A link goes to the portal first; only where that has failed is it handed to
    /// <c>xdg-open</c>.</summary>
    public async Task<OpenResult> OpenLinkAsync(Uri uri)
    {
        if (!IsWebAddress(uri))
        {
            return OpenResult.Refused;
        }
        // Both the portal and xdg-open are given the escaped, absolute form.
        var address = uri.AbsoluteUri;
        try
        {
            // Any failure of the portal, a missing service included, is swallowed so that xdg-open
            // gets its turn.
            await _desktop.OpenUriAsync(address);
            return OpenResult.OpenedByPortal;
        }
        catch (Exception) { }
        try
        {
            await _desktop.XdgOpenAsync(address);
            return OpenResult.Opened;
        }
        catch (Exception)
        {
            return OpenResult.Failed;
        }
    }

    /// <summary>
    /// A fully qualified path to an existing file goes to the portal by the file's own descriptor; a
    /// directory, or a file the portal would not open, goes to <c>xdg-open</c>.
    /// </summary>
    public async Task<OpenResult> OpenFileAsync(string path)
    {
        if (!Path.IsPathFullyQualified(path))
        {
            return OpenResult.Refused;
        }
        // GetFullPath collapses "." and ".." segments, and trimming the trailing separator lets
        // "/srv/a/" and "/srv/a" name the same thing.
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var file = File.Exists(path);
        if (!file && !Directory.Exists(path))
        {
            return OpenResult.NotFound;
        }
        // Only a file goes to the portal, because OpenFileAsync opens the path as a file handle.
        if (file)
        {
            try
            {
                await _desktop.OpenFileAsync(path);
                return OpenResult.OpenedByPortal;
            }
            catch (Exception) { }
        }
        try
        {
            await _desktop.XdgOpenAsync(path);
            return OpenResult.Opened;
        }
        catch (Exception)
        {
            return OpenResult.Failed;
        }
    }
}

/// <summary>
/// The desktop's own doors: the <c>OpenURI</c> portal's <c>OpenURI</c> and <c>OpenFile</c> methods on the
/// session bus, with no parent window, and <c>xdg-open</c> for what the portal does not take.
/// </summary>
public sealed class DesktopLauncher : IDesktopLauncher
{
    public Task OpenUriAsync(string uri) => Bus.CallAsync<string>(
        "org.freedesktop.portal.Desktop",
        "/org/freedesktop/portal/desktop",
        "org.freedesktop.portal.OpenURI",
        "OpenURI",
        "ssa{sv}",
        (ref MessageWriter writer) =>
        {
            // An empty parent-window identifier, and below it an empty options dictionary.
            writer.WriteString("");
            writer.WriteString(uri);
            writer.WriteDictionary(new Dictionary<string, VariantValue>());
        },
        static (m, _) => m.GetBodyReader().ReadObjectPathAsString());

    public async Task OpenFileAsync(string path)
    {
        // The portal receives this open descriptor rather than a path. Sharing read, write and
        // delete keeps a file open to this call even while another process writes or removes it.
        // The handle is closed once the call returns.
        using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        await Bus.CallAsync<string>(
            "org.freedesktop.portal.Desktop",
            "/org/freedesktop/portal/desktop",
            "org.freedesktop.portal.OpenURI",
            "OpenFile",
            "sha{sv}",
            (ref MessageWriter writer) =>
            {
                writer.WriteString("");
                writer.WriteHandle(file);
                writer.WriteDictionary(new Dictionary<string, VariantValue>());
            },
            static (m, _) => m.GetBodyReader().ReadObjectPathAsString());
    }

    public async Task XdgOpenAsync(string target)
    {
        // ArgumentList passes the target as a single argument with no shell, so spaces or quotes
        // in a path are neither split nor interpreted.
        var start = new System.Diagnostics.ProcessStartInfo("xdg-open") { UseShellExecute = false };
        start.ArgumentList.Add(target);
        using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("xdg-open did not start");
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            await process.WaitForExitAsync(wait.Token);
            // A non-zero exit becomes an exception, which the caller turns into Failed.
            if (process.ExitCode is not 0)
            {
                throw new InvalidOperationException($"xdg-open ended with {process.ExitCode}");
            }
        }
        // An opener still running after ten seconds is taken as having done its work.
        catch (OperationCanceledException)
        {
        }
    }
}
