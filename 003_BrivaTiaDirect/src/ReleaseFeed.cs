using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrivaTia.Direct;

/// <summary>A release the feed offers: what it is, where to read about it, and its installer.</summary>
public sealed record Release(Version Version, string DisplayVersion, bool Critical, Uri Download, Uri Notes,
    Uri? Installer = null, string? Sha256 = null);

/// <summary>One check's outcome; <see cref="Manifest"/> is the text to keep when a release is available.</summary>
public sealed record ReleaseCheck(UpdateStatus Status, Release? Release = null, string? Manifest = null);

/// <summary>
/// The direct-download release feed: a small JSON manifest
/// (<c>{"version":"2.4.1.3","displayVersion":"2.4.1","critical":false,"download":…,"notes":…,"installer":…,"sha256":…}</c>)
/// read against the running version, and the installer fetched and checked against its hash.
/// </summary>
public sealed class ReleaseFeed(HttpClient http, Uri address)
{
    public static readonly Uri DefaultAddress = new("https://belsarel.com/beam/releases/windows.json");

    /// <summary>A test process, or one started with BELSAREL_NO_UPDATE_CHECK set (to anything but "0"), never checks.</summary>
    public static bool ChecksHere =>
        Environment.GetEnvironmentVariable("BELSAREL_NO_UPDATE_CHECK") is not { Length: > 0 } v || v == "0"
        ? !AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name is { } n
            && (n.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) || n.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)))
        : false;

    /// <summary>Fetches and reads the manifest. No connection or a time-out is Offline; anything else that goes wrong is Failed.</summary>
    public async Task<ReleaseCheck> CheckAsync(Version current, CancellationToken ct = default)
    {
        string text;
        try { text = await http.GetStringAsync(address, ct); }
        catch (HttpRequestException e) when (e.StatusCode is null) { return new(UpdateStatus.Offline); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return new(UpdateStatus.Offline); }
        catch (HttpRequestException) { return new(UpdateStatus.Failed); }
        return Read(text, current);
    }

    /// <summary>Reads a manifest: Available only for a release newer than <paramref name="current"/>.</summary>
    public static ReleaseCheck Read(string manifest, Version current)
    {
        try
        {
            var root = JsonDocument.Parse(manifest).RootElement;
            string? Text(string name) => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            Uri? Link(string name) => Uri.TryCreate(Text(name), UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps ? u : null;
            var version = Normalize(Version.Parse(Text("version")!));
            var release = new Release(version, Text("displayVersion") ?? UpdateNotifier.Format(version),
                root.TryGetProperty("critical", out var c) && c.ValueKind == JsonValueKind.True,
                Link("download") ?? throw new FormatException("no download page"),
                Link("notes") ?? Link("download")!, Link("installer"), Text("sha256"));
            return version > Normalize(current)
                ? new(UpdateStatus.Available, release, manifest)
                : new(UpdateStatus.UpToDate);
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException or OverflowException or NullReferenceException)
        {
            return new(UpdateStatus.Failed);
        }
    }

    /// <summary>Unset parts count as zero, so 2.4 and 2.4.0.0 are the same release.</summary>
    public static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Downloads the release's installer into <paramref name="folder"/> and checks its SHA-256; the file's path.</summary>
    public async Task<string> DownloadAsync(Release release, string folder, IProgress<double>? progress, CancellationToken ct)
    {
        var from = release.Installer ?? throw new InvalidOperationException("the release has no installer");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(from.LocalPath));
        await FetchAsync(http, from, path, progress, ct);
        if (release.Sha256 is { } expected)
        {
            await using var file = File.OpenRead(path);
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(path);
                throw new InvalidDataException("the installer does not match its published hash");
            }
        }
        return path;
    }

    /// <summary>Saves what the address serves into the file, telling the share done as it goes.</summary>
    public static async Task FetchAsync(HttpClient http, Uri address, string path, IProgress<double>? progress, CancellationToken ct)
    {
        using var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        for (int n; (n = await input.ReadAsync(buffer, ct)) > 0;)
        {
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
            done += n;
            if (total > 0) progress?.Report((double)done / total.Value);
        }
    }
}

/// <summary>How releases are named and when one is worth a notice.</summary>
public static class UpdateNotifier
{
    /// <summary>The version as people read it: 2.4, 2.4.1; the revision never shows.</summary>
    public static string Format(Version version) =>
        version.Build > 0 ? $"{version.Major}.{version.Minor}.{version.Build}" : $"{version.Major}.{version.Minor}";

    /// <summary>The key a notice is remembered by: a new revision of the same version is announced again.</summary>
    public static string Key(Release release) => $"{release.Version}";

    /// <summary>
    /// A release is announced once; a critical one again each day until it is installed.
    /// </summary>
    public static bool ShouldAnnounce(Release release, string? announced, UpdateAlert? alert, DateTimeOffset now)
    {
        var key = Key(release);
        if (!release.Critical) return announced != key;
        return alert is not { } shown || shown.Version != key || now - shown.Date >= TimeSpan.FromDays(1) || now < shown.Date;
    }
}
