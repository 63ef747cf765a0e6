using System.Net.Http;
using System.Net.Http.Json;

namespace BrivaTia.Direct;

/// <summary>One day's count of one installation: which installation, of what, on which system.</summary>
public sealed record InstallCountRequest(string Id, string Product, string Platform, string Version, string Os)
{
    public static InstallCountRequest From(string id, string product, string platform, string version, string os) =>
        new(id, product, platform, version, os);
}

public interface IInstallCountTransport
{
    /// <summary>True once the count was taken.</summary>
    Task<bool> SendAsync(InstallCountRequest request, CancellationToken ct);
}

/// <summary>Posts the count to the maker's server as JSON.</summary>
public sealed class HttpInstallCountTransport(HttpClient? http = null, Uri? address = null) : IInstallCountTransport
{
    public static readonly Uri DefaultAddress = new("https://belsarel.com/api/installs");

    readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<bool> SendAsync(InstallCountRequest request, CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(address ?? DefaultAddress, new
            {
                id = request.Id, product = request.Product, platform = request.Platform, version = request.Version, os = request.Os,
            }, ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
    }
}

/// <summary>
/// Counts this installation at most once a day, while the switch is on: at start, when the switch
/// turns on, and on an hourly look for a new day in a run that lasts.
/// </summary>
public sealed class InstallCounter(IInstallCountTransport transport, Func<InstallCountRequest> request,
    Func<bool> enabled, Func<string?> lastDay, Action<string> saveDay) : IDisposable
{
    /// <summary>The counter over the stored switch and day, as <paramref name="settings"/> shows them.</summary>
    public InstallCounter(IInstallCountTransport transport, Func<InstallCountRequest> request, IInstallCountSettings settings)
        : this(transport, request, () => settings.Enabled, () => settings.LastSentDay, day => settings.LastSentDay = day) { }

    /// <summary>Whether this run counts at all: not opted out by the environment and not under test.</summary>
    public static bool CountsHere
    {
        get
        {
            // Any non-empty value other than "0" opts out. Unset, empty or "0" still counts.
            if (Environment.GetEnvironmentVariable("BELSAREL_NO_INSTALL_COUNT") is { Length: > 0 } and not "0")
                return false;
            // Test runs are detected by loaded assembly names, so runs under xunit, testhost or
            // Avalonia headless never count.
            return !AppDomain.CurrentDomain.GetAssemblies()
                .Any(a => a.GetName().Name is { } n
                    && (n.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)
                     || n.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
                     || n.StartsWith("Avalonia.Headless", StringComparison.Ordinal)));
        }
    }

    readonly CancellationTokenSource _stop = new();
    Timer? _timer;
    int _sending;

    static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");

    public void Start() => _timer ??= new Timer(_ => _ = SendIfDueAsync(), null, TimeSpan.Zero, TimeSpan.FromHours(1));

    /// <summary>Settings moved the switch: turning it on counts today at once, if not yet counted.</summary>
    public void SwitchChanged() => _ = SendIfDueAsync();

    async Task SendIfDueAsync()
    {
        var today = Today;
        if (_stop.IsCancellationRequested || !enabled() || lastDay() == today) return;
        // One send at a time: an hourly tick during a slow send does not count twice.
        if (Interlocked.Exchange(ref _sending, 1) != 0) return;
        try
        {
            if (await transport.SendAsync(request(), _stop.Token)) saveDay(today);
        }
        catch (Exception) { }
        finally { Interlocked.Exchange(ref _sending, 0); }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _stop.Cancel();
    }
}
