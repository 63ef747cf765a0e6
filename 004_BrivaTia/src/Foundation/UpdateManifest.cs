using System.Net.Http;
using System.Text.Json;
using BrivaTia.Client.Resources;
using BrivaTia.Direct;

namespace BrivaTia.Foundation;

/// <summary>What the app tells the updater: which manifest to read, which package it is, and how to ask and restart.</summary>
public sealed class UpdaterOptions
{
    /// <summary>The manifest's name on the update server, such as <c>linux-x64</c>.</summary>
    public string Platform { get; init; } = "linux-x64";
    /// <summary>The distribution package the app is installed as.</summary>
    public string? Package { get; init; }
    public Func<bool> CheckAutomatically { get; init; } = () => true;
    /// <summary>Asked on the UI thread; while true an announcement waits.</summary>
    public Func<bool> IsBusy { get; init; } = () => false;
    public Action Restart { get; init; } = () => { };
}

/// <summary>One check's outcome; <see cref="Manifest"/> is the text to keep while a release is available.</summary>
public sealed record UpdateCheck(UpdateStatus Status, UpdateInfo? Update, string? Manifest);

/// <summary>A release's package in one format, with the signature its bytes must carry.</summary>
public sealed record UpdatePackage(PackageFormat Format, string File, Uri Address, byte[] Signature);

/// <summary>A release the manifest offers.</summary>
public sealed record UpdateInfo(Version Version, string DisplayVersion, bool Critical, Uri Download, Uri Notes,
    IReadOnlyList<UpdatePackage> Packages)
{
    public UpdatePackage? PackageFor(PackageFormat format) => Packages.FirstOrDefault(p => p.Format == format);
}

/// <summary>
/// Where the manifest is and how it reads:
/// <c>{"version":"2.5.0.1","displayVersion":"2.5","critical":false,"download":…,"notes":…,"minimumKernel":"5.4",
/// "packages":[{"format":"deb","file":…,"url":…,"signature":base64}]}</c>. Links must stay on the origin.
/// </summary>
public static class UpdateManifest
{
    public static readonly Uri DefaultOrigin = new("https://belsarel.com/");

    /// <summary>The update server's answer for this platform, asked first.</summary>
    public static Uri ServerAddress(string platform, Uri? origin) => new(origin ?? DefaultOrigin, $"beam/update/{platform}");

    /// <summary>The published manifest, read when the server does not answer.</summary>
    public static Uri Address(string platform, Uri? origin) => new(origin ?? DefaultOrigin, $"beam/releases/{platform}.json");

    public static Version Normalize(Version version) => ReleaseFeed.Normalize(version);

    /// <summary>Available only for a release newer than <paramref name="current"/> that this kernel can run.</summary>
    public static UpdateCheck Read(string manifest, Version current, string? kernel, Uri? origin)
    {
        var home = origin ?? DefaultOrigin;
        try
        {
            var root = JsonDocument.Parse(manifest).RootElement;
            string? Text(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            // Relative links resolve against the origin; a link elsewhere is refused.
            Uri? Link(JsonElement e, string name) => Text(e, name) is { } text && Uri.TryCreate(home, text, out var uri)
                && Uri.Compare(uri, home, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0 ? uri : null;
            var version = Normalize(Version.Parse(Text(root, "version")!));
            var packages = new List<UpdatePackage>();
            if (root.TryGetProperty("packages", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var p in list.EnumerateArray())
                    if (Enum.TryParse<PackageFormat>(Text(p, "format"), true, out var format) && Text(p, "file") is { } file
                        && Link(p, "url") is { } url && Text(p, "signature") is { } signature)
                        packages.Add(new(format, Path.GetFileName(file), url, Convert.FromBase64String(signature)));
            var download = Link(root, "download") ?? throw new FormatException("no download page");
            var update = new UpdateInfo(version, Text(root, "displayVersion") ?? UpdateNotifier.Format(version),
                root.TryGetProperty("critical", out var c) && c.ValueKind == JsonValueKind.True,
                download, Link(root, "notes") ?? download, packages);
            var runs = Text(root, "minimumKernel") is not { } needed || KernelAtLeast(kernel, Version.Parse(needed));
            return version > Normalize(current) && runs
                ? new(UpdateStatus.Available, update, manifest)
                : new(UpdateStatus.UpToDate, null, null);
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException or OverflowException or InvalidOperationException)
        {
            return new(UpdateStatus.Failed, null, null);
        }
    }

    /// <summary>An unknown kernel is given the benefit of the doubt; "6.1.0-18-amd64" reads as 6.1.0.</summary>
    static bool KernelAtLeast(string? kernel, Version needed)
    {
        var digits = new string((kernel ?? "").TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray()).Trim('.');
        return !Version.TryParse(digits.Contains('.') ? digits : digits + ".0", out var running) || Normalize(running) >= Normalize(needed);
    }
}

/// <summary>Asks the update server, then the published manifest, and reads the answer.</summary>
public sealed class UpdateChecker(HttpClient http, Uri server, Uri address, Uri? origin)
{
    /// <summary>No connection or a time-out on both is Offline; any other failure is Failed.</summary>
    public async Task<UpdateCheck> CheckAsync(Version current, string? kernel, CancellationToken ct = default)
    {
        var offline = true;
        foreach (var from in new[] { server, address })
        {
            try { return UpdateManifest.Read(await http.GetStringAsync(from, ct), current, kernel, origin); }
            catch (HttpRequestException e) when (e.StatusCode is null) { }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }
            catch (HttpRequestException) { offline = false; }
        }
        return new(offline ? UpdateStatus.Offline : UpdateStatus.Failed, null, null);
    }
}

/// <summary>When a release is put in front of the person.</summary>
public static class UpdateAnnouncement
{
    /// <summary>
    /// A release is announced once. A critical one is announced again on the first check of each
    /// session, and otherwise once a day (or when the clock has gone back) until it is installed.
    /// </summary>
    public static bool ShouldAnnounce(string key, bool critical, string? announced,
        (string Version, DateTimeOffset Date)? alert, bool firstCheck, DateTimeOffset now)
    {
        if (!critical) return announced != key;
        if (alert is not { } shown || shown.Version != key) return true;
        return firstCheck || now - shown.Date >= TimeSpan.FromDays(1) || now < shown.Date;
    }
}

/// <summary>What the updater keeps between runs, in its own file beside the settings.</summary>
public sealed class UpdateRecord
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string? AvailableManifest { get; set; }
    public DateTimeOffset? LastCheck { get; set; }
    public string? AnnouncedVersion { get; set; }
    public string? CriticalAlertVersion { get; set; }
    public DateTimeOffset? CriticalAlertDate { get; set; }

    /// <summary>A missing or damaged file starts afresh.</summary>
    public static UpdateRecord Load(string path)
    {
        try { return JsonSerializer.Deserialize<UpdateRecord>(File.ReadAllText(path), Json) ?? new(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    /// <summary>Saving can fail without harm: the next check writes it again.</summary>
    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>The updater's own texts, in the string table under <c>updater.</c>.</summary>
public static class UpdateText
{
    public static string Get(string name) => Strings.Get("updater." + char.ToLowerInvariant(name[0]) + name[1..]);
}

public sealed partial class Updater
{
    /// <summary>Whether this release can be installed here: a detected package, the release has it in that format, and an installer runs.</summary>
    private bool CanInstall(UpdateInfo update) =>
        Installed is { } installed && update.PackageFor(installed.Format) is { } package
        && PackageDetection.InstallCommand(installed.Format, package.File, Elevate, PackageDetection.Which) is not null;
}
