using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BrivaTia.Thumbnails;

/// <summary>Verified, bounded, freezable thumbnails for preview surfaces.
///
/// A shell provider can take seconds or hang on a bad file; nothing it returns may keep a UI
/// thread. Each call races the provider against the timeout on its own STA thread and gives up
/// on the UI's clock — provider work already admitted still finishes later and is discarded, so
/// admission is bounded instead (see MaxStuck). Nothing the provider returns stays mutable: only
/// frozen bitmaps are handed out or cached, by path, size, and file version.</summary>
public sealed class ThumbnailService(IThumbnailSource source, TimeSpan? timeout = null)
{
    public static ThumbnailService Shared { get; set; } = new(ShellThumbnailSource.Shared);

    /// <summary>No more than this many provider calls may outlive their requests at once; while
    /// that many are stuck the service refuses new provider work.</summary>
    public const int MaxStuck = 2;
    /// <summary>Decoded thumbnails kept around; past this the cache is simply cleared.</summary>
    const int MaxCached = 256;

    readonly IThumbnailSource _source = source;
    readonly TimeSpan _timeout = timeout ?? ThumbnailPolicy.Timeout;
    /// <summary>
    /// At most two provider calls run at once, and a slot is held until its call actually returns.
    /// </summary>
    readonly SemaphoreSlim _slots = new(2, 2);
    readonly ConcurrentDictionary<string, BitmapSource> _cache = new(StringComparer.OrdinalIgnoreCase);
    int _stuck;
    int _sourceCalls;

    /// <summary>How many times the provider itself actually ran; cache hits and refusals do not count.</summary>
    public int SourceCalls => _sourceCalls;
    public int Stuck => Volatile.Read(ref _stuck);

    /// <summary>A frozen thumbnail, or null to fall back to an icon — never an error for the UI.</summary>
    public async Task<BitmapSource?> GetAsync(string? path, bool verified, int size = 64, CancellationToken ct = default)
    {
        if (ThumbnailPolicy.Refusal(path, verified, out var file) is not null || file is null) return null;
        // While MaxStuck calls are stuck, the provider is skipped entirely and icons are shown.
        if (Stuck >= MaxStuck) return null;
        // Length and write time in the key make an edited file miss the cache.
        string key = $"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}|{size}";
        if (_cache.TryGetValue(key, out var cached)) return cached;
        var started = DateTime.UtcNow;
        if (!await _slots.WaitAsync(_timeout, ct).ConfigureAwait(false)) return null;   // saturated: an icon
        // Waiting for a slot spends the same budget: with a 3 s timeout and 1 s spent waiting, the
        // provider gets 2 s.
        var remaining = _timeout - (DateTime.UtcNow - started);
        var done = new TaskCompletionSource<BitmapSource?>(TaskCreationOptions.RunContinuationsAsynchronously);
        int finished = 0;   // 1: the call finished first; 2: the caller timed out and counts it stuck; 3: the caller was cancelled
        var thread = new Thread(() =>
        {
            BitmapSource? result = null;
            try
            {
                // This counts every call that ran, even one that throws.
                Interlocked.Increment(ref _sourceCalls);
                result = _source.Get(file.FullName, size);
                if (result is not null && !result.IsFrozen && result.CanFreeze) result.Freeze();
            }
            catch { result = null; }
            // If the caller has already given up and counted this call as stuck, it is uncounted
            // here.
            if (Interlocked.CompareExchange(ref finished, 1, 0) == 2) Interlocked.Decrement(ref _stuck);
            // The slot is released by the worker, not the caller, so a hung call keeps its slot.
            _slots.Release();
            done.TrySetResult(result);
        })
        { IsBackground = true, Name = "BrivaTia thumbnail" };
        // The shell thumbnail COM objects are created on an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Cancelling ct ends the delay early, so the delay task wins the race.
        var winner = await Task.WhenAny(done.Task, Task.Delay(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, ct)).ConfigureAwait(false);
        if (winner != done.Task)
        {
            bool cancelled = ct.IsCancellationRequested;
            // If the worker set 1 first, its result is already on the way and is awaited below.
            if (Interlocked.CompareExchange(ref finished, cancelled ? 3 : 2, 0) == 0)
            {
                // A cancelled call is not counted as stuck, but it keeps its slot until it
                // returns.
                if (!cancelled) Interlocked.Increment(ref _stuck);
                return null;   // the call finishes or dies on its own; an icon stands in
            }
        }
        // A null result is cached too, so a file with no thumbnail is not asked again until its
        // key changes.
        var bitmap = await done.Task.ConfigureAwait(false);
        // Clearing everything at the limit avoids tracking usage order.
        if (_cache.Count >= MaxCached) _cache.Clear();
        _cache[key] = bitmap!;
        return bitmap;
    }

    /// <summary>Forget cached thumbnails, so the next preview asks the provider again.</summary>
    public void Forget() => _cache.Clear();
}
