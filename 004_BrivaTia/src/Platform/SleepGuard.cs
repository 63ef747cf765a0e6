using BrivaTia.Client;

namespace BrivaTia.Platform;

/// <summary>
/// One sleep hold around a window in which bytes are moving -- either direction -- over the network.
/// </summary>
public sealed class SleepGuard : IDisposable
{
    /// <summary>
    /// How long the hold outlives the last moving bytes, so that a short pause between two files does
    /// not let the machine sleep.
    /// </summary>
    public static readonly TimeSpan DefaultReleaseDelay = TimeSpan.FromSeconds(3);

    public const string Who = "BrivaTia";
    public const string Why = "Sending or receiving files";

    readonly IBeamService _service;
    readonly ISleepInhibitor _inhibitor;
    readonly Func<bool> _enabled;
    readonly TimeSpan _releaseDelay;
    readonly TimeProvider _time;

    // Everything below is guarded by `_lock`.
    readonly object _lock = new();
    ITimer? _releaseTimer;
    bool _want;
    bool _tried;
    bool _disposed;
    bool _working;
    IDisposable? _hold;
    /// <summary>
    /// Starts completed, so Settled on a guard that has never acted completes at once.
    /// </summary>
    TaskCompletionSource _settled = NewSettled(done: true);

    /// <summary>
    /// <paramref name="enabled"/> is answered by the application's own setting for keeping the machine
    /// awake during transfers.
    /// </summary>
    public SleepGuard(IBeamService service, ISleepInhibitor inhibitor, Func<bool> enabled,
        TimeSpan? releaseDelay = null, TimeProvider? time = null)
    {
        _service = service;
        _inhibitor = inhibitor;
        _enabled = enabled;
        _releaseDelay = releaseDelay ?? DefaultReleaseDelay;
        _time = time ?? TimeProvider.System;
        service.TransferUpdated += OnServiceChanged;
        service.ActivityChanged += OnServiceChanged;
        service.StateChanged += OnServiceChanged;
        Update();
    }

    /// <summary>Whether a sleep hold is installed right now, and is this process's to release.</summary>
    public bool IsHeld
    {
        get { lock (_lock) { return _hold is not null; } }
    }

    /// <summary>Completes when no acquire or release this class started is still running; for holding a test before it reads the result, which no event reports being finished with on its own.</summary>
    public Task Settled
    {
        get { lock (_lock) { return _settled.Task; } }
    }

    /// <summary>
    /// Whether the service is running and its current activity asks for the machine to stay awake.
    /// </summary>
    public static bool BytesMoving(IBeamService service) =>
        service.State is CoreState.Ready && service.Activity.KeepAwake;

    /// <summary>
    /// A single handler serves all three events, whatever their argument type.
    /// </summary>
    void OnServiceChanged<TArgs>(object? sender, TArgs e) => Update();

    public void Update()
    {
        var enabled = _enabled();
        // Whether bytes are moving: this process's own transfer and a peer's alike.
        var awake = enabled && BytesMoving(_service);
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            if (awake)
            {
                // A resumed transfer beats a release scheduled for the window it filled again, so it
                // never reaches logind at all.
                _releaseTimer?.Dispose();
                _releaseTimer = null;
                // Already wanted: the hold, or the attempt at one, is already under way.
                if (_want)
                {
                    return;
                }
                _want = true;
                // Each new wanting period earns one fresh attempt. After a failed attempt, no
                // retry happens until the want drops and rises again.
                _tried = false;
            }
            else
            {
                if (!_want)
                {
                    return;
                }
                var state = _service.State;
                if (!enabled || state is not CoreState.Ready)
                {
                    // Turned off, or the service is no longer running: the hold goes now, without
                    // waiting out the release delay.
                    _want = false;
                    _releaseTimer?.Dispose();
                    _releaseTimer = null;
                }
                else
                {
                    // The timer is not restarted by further idle updates, so the delay counts from
                    // the first of them.
                    if (_releaseTimer is null)
                    {
                        // Measured from the change that ended the last bytes. A timer rather than
                        // Task.Delay, because disposing it cancels the release.
                        _releaseTimer = _time.CreateTimer(_ => ReleaseAfterPause(), null,
                            _releaseDelay, Timeout.InfiniteTimeSpan);
                    }
                    return;
                }
            }
        }
        Apply();
    }

    void ReleaseAfterPause()
    {
        lock (_lock)
        {
            _releaseTimer?.Dispose();
            _releaseTimer = null;
            // Disposed, or the hold is no longer wanted anyway.
            if (_disposed || !_want)
            {
                return;
            }
            // Bytes moving again by now keep the hold: disposing a timer does not stop a callback
            // already running.
            if (_enabled() && BytesMoving(_service))
            {
                return;
            }
            _want = false;
        }
        Apply();
    }

    void Apply()
    {
        lock (_lock)
        {
            // A cycle that is already running rereads the flags on its next pass, so no second
            // cycle starts.
            if (_working)
            {
                return;
            }
            _working = true;
            // A new pending source is made only after the last one has completed, so everyone
            // waiting during one busy stretch shares the same task.
            if (_settled.Task.IsCompleted)
            {
                _settled = NewSettled(done: false);
            }
        }
        _ = RunAsync();
    }

    /// <summary>
    /// One acquisition cycle in flight at a time: while it is running, updates only move the wanted and
    /// hold-present flags the loop below reads, so a desktop that has not answered yet is asked once,
    /// not once per megabyte.
    /// </summary>
    async Task RunAsync()
    {
        // Each pass does exactly one thing decided under the lock: acquire, release or stop. It
        // stops only when the state needs neither an acquire nor a release.
        while (true)
        {
            IDisposable? toRelease = null;
            var acquire = false;
            TaskCompletionSource? settled = null;
            lock (_lock)
            {
                var want = _want && !_disposed;
                if (want && _hold is null && !_tried)
                {
                    acquire = true;
                    _tried = true;
                }
                else if (!want && _hold is not null)
                {
                    toRelease = _hold;
                    _hold = null;
                }
                else
                {
                    // _working is cleared inside the same lock as the decision to stop, so an
                    // Apply arriving afterwards starts a new cycle rather than being lost.
                    _working = false;
                    settled = _settled;
                }
            }
            if (settled is not null)
            {
                // Completed outside the lock; asynchronous continuations keep a waiting test from
                // running inline here.
                settled.TrySetResult();
                return;
            }
            // The hold is released outside the lock, so a slow release does not hold up Update.
            toRelease?.Dispose();
            if (acquire)
            {
                IDisposable? hold;
                try
                {
                    // ConfigureAwait(false) is used because the loop needs no particular thread.
                    hold = await _inhibitor.HoldAsync(Who, Why).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A desktop that cannot hold off sleep is no reason to fail a transfer.
                    hold = null;
                }
                // No longer wanted by the time the desktop answered: given back at once.
                IDisposable? unwanted = null;
                lock (_lock)
                {
                    // The hold is kept only if it is still wanted. Continue reruns the loop, which
                    // now sees the hold and either stops or releases it.
                    if (hold is not null && _want && !_disposed)
                    {
                        _hold = hold;
                        continue;
                    }
                    unwanted = hold;
                }
                unwanted?.Dispose();
            }
        }
    }

    /// <summary>A fresh completion source whose continuations run asynchronously, already completed
    /// where <paramref name="done"/> is set.</summary>
    static TaskCompletionSource NewSettled(bool done)
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (done)
        {
            completion.SetResult();
        }
        return completion;
    }

    /// <summary>Releases the hold, if any, and stops watching the service.</summary>
    public void Dispose()
    {
        IDisposable? toRelease;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _want = false;
            _releaseTimer?.Dispose();
            _releaseTimer = null;
            // A hold still being asked for is given back by RunAsync once it arrives.
            toRelease = _hold;
            _hold = null;
        }
        // Unsubscribing happens after _disposed is set, so an event that arrives meanwhile returns
        // early from Update.
        _service.TransferUpdated -= OnServiceChanged;
        _service.ActivityChanged -= OnServiceChanged;
        _service.StateChanged -= OnServiceChanged;
        toRelease?.Dispose();
    }
}
