/*
 * Runs the core as a child process and talks to it through one JSON object per line: requests go
 * to its stdin, and its stdout carries ready, res, evt and fatal lines. StartAsync and
 * StartOnceAsync start a process under a new generation and launch ReadLoopAsync. They wait for
 * the ready line, check the protocol range, then mark the client Ready and run the Connected
 * handlers. CallAsync writes a numbered request and waits until OnResponse completes the matching
 * entry in _pending. When the process ends, OnExited fails outstanding work and either stops,
 * fails or starts RestartLoopAsync with backoff. _startLock keeps start, restart and stop from
 * running at the same time.
 */
namespace BrivaTia.Client.Daemon;

using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using BrivaTia.Client.Local;

/// <summary>
/// Drives the core daemon: starts it, keeps its lines, sends its requests. It does
/// not know what a request means - the product client builds them.
/// </summary>
public sealed class DaemonClient : IAsyncDisposable
{
    /// <summary>The core protocol versions this client accepts.</summary>
    public const int ProtocolMin = 1;

    /// <summary>
    /// Together with ProtocolMin this forms an inclusive range; a core is accepted when its own
    /// range overlaps it.
    /// </summary>
    public const int ProtocolMax = 1;

    private readonly IDaemonHost _host;
    private readonly DaemonClientOptions _o;
    private readonly IBeamLog _log;
    /// <summary>
    /// Guards _proc, _generation, _ready, _readyWait, _crashes and the State/Error pair, which the
    /// read loop, restart loop and callers touch from different threads.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keeps request writes from interleaving on stdin; StopProcessAsync also holds it while the
    /// process stops, so no request is written into a dying process.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Held by StartAsync, StopAsync and each restart attempt, so only one of them replaces or ends
    /// the process at a time.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    /// <summary>
    /// Maps request id to its completion; OnResponse and FailPending remove entries before
    /// completing them, so each call completes once.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Timestamps of recent crashes and failed restarts, trimmed to CrashWindow by TooManyCrashes.
    /// </summary>
    private readonly Queue<DateTime> _crashes = new();
    /// <summary>
    /// Cancelled only in DisposeAsync; it ends restart delays and restart attempts.
    /// </summary>
    private readonly CancellationTokenSource _life = new();

    private IDaemonProcess? _proc;
    private volatile bool _accepting;
    /// <summary>
    /// Linked source for the current ready wait; OnKeyStoreWaiting arms a timeout on it, and it is
    /// null when no start is waiting.
    /// </summary>
    private CancellationTokenSource? _readyWait;
    private volatile bool _expectedExit;
    /// <summary>
    /// Set for an expected exit so the first restart delay is skipped.
    /// </summary>
    private volatile bool _restartNow;
    /// <summary>
    /// Raised by every start and by KillCurrent; lines and exits from an older process carry a
    /// stale number and are ignored.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Incremented with Interlocked before each request, so the first id is 1 and ids never repeat
    /// within this client.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// Set by stopping and cleared only by StartAsync; while set, exits never lead to a restart and
    /// the restart loop ends.
    /// </summary>
    private bool _stopping;
    private TaskCompletionSource<JsonElement>? _ready;
    /// <summary>
    /// Error from the core's last fatal line; cleared only by StartAsync, so after a fatal line
    /// restarts fail instead of retrying.
    /// </summary>
    private BeamError? _fatal;
    /// <summary>
    /// Index into RestartDelays, reset after each successful start.
    /// </summary>
    private int _restartAttempt;
    /// <summary>
    /// Counts already_running failures in the restart loop; more than five stop those retries.
    /// </summary>
    private int _alreadyRunningRetries;

    public DaemonClient(IDaemonHost host, DaemonClientOptions? options = null, IBeamLog? log = null)
    {
        _host = host;
        _o = options ?? new DaemonClientOptions();
        _log = log ?? BeamLog.None;
    }

    public CoreState State { get; private set; } = CoreState.Stopped;
    public BeamError? Error { get; private set; }
    public JsonElement? ReadyLine { get; private set; }
    public int? ProcessId => _proc?.ProcessId;

    /// <summary>
    /// The next clean exit (0) is expected, not a crash: the client is asking the core
    /// to leave so it can be replaced by a newer build. The exit is followed by the
    /// ordinary restart, so the client comes back speaking the new core's protocol.
    /// Asking twice is the same as asking once.
    /// </summary>
    public void ExpectExitAndRestart() => _expectedExit = true;

    /// <summary>
    /// Undoes an earlier request: the exit the client asked for did not happen and the
    /// core remains in use, so the next exit is a crash again.
    /// </summary>
    public void CancelExpectedExit() => _expectedExit = false;

    /// <summary>The core reported that its key store is waiting for user input.</summary>
    public bool WaitingForKeyStore { get; private set; }

    /// <summary>How often the core process was started.</summary>
    public int Starts { get; private set; }

    /// <summary>The coarse state changed. Handlers run on the caller's thread.</summary>
    public event Action<CoreState, BeamError?>? StateChanged;

    /// <summary>
    /// The core reported that it is ready. The product client sends its first request
    /// here, before anything else that could still be in the waiting room.
    /// </summary>
    public event Func<JsonElement, Task>? Connected;

    /// <summary>A state change reported by the core.</summary>
    public event Action<string, JsonElement>? Event;

    /// <summary>
    /// Returns early when neither the state nor the error changed, so handlers see each change
    /// once. Handlers run outside the lock so they may call back into the client, and their
    /// exceptions are only logged.
    /// </summary>
    private void SetState(CoreState s, BeamError? error)
    {
        lock (_lock)
        {
            if (State == s && Equals(Error, error)) return;
            State = s;
            Error = error;
        }
        _log.Write($"[app] core state {s}{(error == null ? "" : $" ({error})")}");
        try { StateChanged?.Invoke(s, error); }
        catch (Exception e) { _log.Write("[app] state handler failed: " + e.Message); }
    }

    // ------------------------------------------------------------------- start

    /// <summary>Starts the core and waits until it reports ready.</summary>
    public async Task StartAsync(CancellationToken ct = default, IReadOnlyList<string>? extraArguments = null)
    {
        // Waits behind any stop or restart attempt that holds the start lock.
        await _startLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only Ready is a no-op; Failed, Stopped or Restarting all start from a clean slate
            // below.
            if (State == CoreState.Ready) return;
            _stopping = false;
            _fatal = null;
            // Crash history and retry counters are reset so failures from an earlier run do not
            // count against this one.
            lock (_lock) { _crashes.Clear(); }
            _restartAttempt = 0;
            _alreadyRunningRetries = 0;
            SetState(CoreState.Starting, null);
            try
            {
                await StartOnceAsync(ct, extraArguments).ConfigureAwait(false);
            }
            catch (BeamException e)
            {
                SetState(CoreState.Failed, e.Error);
                throw;
            }
            catch (OperationCanceledException)
            {
                // A cancelled start leaves no process behind, and the client reports Stopped
                // rather than Failed.
                KillCurrent();
                SetState(CoreState.Stopped, null);
                throw;
            }
        }
        finally { _startLock.Release(); }
    }

    /// <param name="extraArguments">
    /// Arguments for this start only - used when the client answers for this very profile
    /// because the browser extension launched it, and tells the core why it started.
    /// Restarts after a crash start without them.
    /// </param>
    private async Task StartOnceAsync(CancellationToken ct, IReadOnlyList<string>? extraArguments = null)
    {
        // A process left from an earlier start that failed its protocol check is ended first.
        KillCurrent();
        // The two-argument overload is used only when arguments are given, so hosts that cannot
        // add arguments still serve plain and crash-restart starts.
        var proc = extraArguments == null ? _host.Start(OnStderrLine) : _host.Start(OnStderrLine, extraArguments);
        int gen;
        CancellationTokenSource waiting;
        TaskCompletionSource<JsonElement>? ready;
        lock (_lock)
        {
            // The new generation makes lines and the exit of any earlier process harmless.
            _generation++;
            gen = _generation;
            _proc = proc;
            // Requests stay rejected until the protocol check below passes.
            _accepting = false;
            Starts++;
            // Asynchronous continuations keep the awaiting start, including the Connected
            // handlers, off the read loop thread. If they ran inline, a handler awaiting CallAsync
            // would block the loop that must deliver its answer.
            ready = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Linked so that both the caller's token and the key-store timeout cancel the ready
            // wait.
            waiting = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _ready = ready;
            _readyWait = waiting;
        }
        // The read loop owns both streams until the process is gone; nothing else reads them.
        _ = Task.Run(() => ReadLoopAsync(proc, gen));

        // Cancellation turns into a cancelled ready task; the registration is removed when the
        // wait ends.
        await using (waiting.Token.Register(() => ready.TrySetCanceled()))
        {
            try { ReadyLine = await ready.Task.ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // Stops the process that was just started; this also sets _stopping.
                await StopProcessAsync().ConfigureAwait(false);
                throw;
            }
            finally
            {
                lock (_lock)
                {
                    // Cleared only if no newer start has replaced it.
                    if (_readyWait == waiting) _readyWait = null;
                    WaitingForKeyStore = false;
                }
            }
        }
        var r = ReadyLine!.Value;
        // The ready line must carry numeric protocol_min and protocol_max fields.
        if (!r.TryGetProperty("protocol_min", out var pmin) || !r.TryGetProperty("protocol_max", out var pmax)
            || pmin.ValueKind != JsonValueKind.Number || pmax.ValueKind != JsonValueKind.Number)
            throw new InvalidCoreReadyException("the core did not report its protocol version");
        // Overlap test: a core speaking 2-3 against this client's 1-1 has pmin 2 > 1 and is
        // rejected; a core speaking 1-3 passes.
        if (pmax.GetInt32() < ProtocolMin || pmin.GetInt32() > ProtocolMax)
            throw new InvalidCoreReadyException(
                $"the core speaks protocol {pmin.GetInt32()}-{pmax.GetInt32()}, this client speaks {ProtocolMin}-{ProtocolMax}");

        _restartAttempt = 0;
        _alreadyRunningRetries = 0;
        // From here on, CallAsync accepts requests.
        _accepting = true;
        SetState(CoreState.Ready, null);
        Func<JsonElement, Task>? connected = Connected;
        // Handlers are awaited one after another in subscription order; an exception from one ends
        // the start with the state already Ready.
        if (connected != null)
            foreach (Func<JsonElement, Task> handler in connected.GetInvocationList())
                await handler(r).ConfigureAwait(false);
    }

    private async Task ReadLoopAsync(IDaemonProcess proc, int gen)
    {
        try
        {
            // leaveOpen leaves the stream to the process object, which KillCurrent disposes; the
            // encoding writes no BOM.
            using var reader = new StreamReader(proc.Output, new UTF8Encoding(false), false, 65536, leaveOpen: true);
            // The loop ends when the core closes stdout; I/O or disposal errors end it too.
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                if (line.Length == 0) continue;
                // A failing handler is logged so one bad line does not end reading.
                try { OnLine(line, gen); }
                catch (Exception e) { _log.Write("[app] line handler failed: " + e.Message); }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }

        // After stdout closes, the loop waits up to 10 seconds for the exit code, then kills the
        // process and reports -1.
        int code;
        try { code = await proc.Exited.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false); }
        catch (TimeoutException) { proc.Kill(); code = -1; }
        catch (Exception) { code = -1; }
        OnExited(gen, code);
    }

    private void OnLine(string text, int gen)
    {
        JsonElement msg;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Cloned because the document is disposed at the end of the using block.
            msg = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Lines that are not JSON are kept in the log as plain core output.
            _log.Write("[core stdout] " + text);
            return;
        }
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("t", out var tEl)
            || tEl.ValueKind != JsonValueKind.String)
        {
            _log.Write("[core stdout] " + text);
            return;
        }
        // Checked after parsing, so plain output from an old process is still logged.
        if (gen != _generation) return;

        switch (tEl.GetString())
        {
            case "ready":
            {
                var r = _ready;
                // TrySetResult ignores a second ready line.
                if (r != null) r.TrySetResult(msg);
                break;
            }
            case "res":
                OnResponse(msg);
                break;
            case "evt":
            {
                // An event without a string name is reported with an empty name, and a missing
                // data field is a default element.
                var name = msg.TryGetProperty("event", out var nEl) && nEl.ValueKind == JsonValueKind.String
                    ? nEl.GetString()!
                    : "";
                var data = msg.TryGetProperty("data", out var dEl) ? dEl : default;
                // The key-store timeout is armed before any event handler runs.
                if (name == "key_store_waiting") OnKeyStoreWaiting();
                try { Event?.Invoke(name, data); }
                catch (Exception e) { _log.Write("[app] event handler for " + name + " failed: " + e.Message); }
                break;
            }
            case "fatal":
            {
                var error = ReadError(msg) ?? new BeamError("internal", "the core stopped with a fatal error");
                _log.Write($"[app] core fatal: {error}");
                // Remembered for OnExited and the restart loop, which fail instead of restarting.
                _fatal = error;
                var r = _ready;
                // Ends a pending start with the core's error.
                if (r != null) r.TrySetException(new BeamException(error));
                break;
            }
            default:
                _log.Write("[app] unknown line type " + tEl.GetString());
                break;
        }
    }

    private void OnKeyStoreWaiting()
    {
        _log.Write("[app] the core waits for the key store");
        lock (_lock)
        {
            // Outside a ready wait there is nothing to time out.
            if (_readyWait == null) return;
            WaitingForKeyStore = true;
            // Cancels the ready wait KeyStoreTimeout from now unless ready arrives first;
            // StartOnceAsync then throws OperationCanceledException.
            try { _readyWait.CancelAfter(_o.KeyStoreTimeout); } catch (ObjectDisposedException) { }
        }
    }

    private static BeamError? ReadError(JsonElement msg)
    {
        // Missing fields fall back: no code gives "internal", no message gives an empty string.
        if (!msg.TryGetProperty("error", out var e) || e.ValueKind != JsonValueKind.Object) return null;
        return new BeamError(
            e.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString()! : "internal",
            e.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : "");
    }

    private void OnResponse(JsonElement msg)
    {
        // The id must be a number that fits in a long.
        if (!msg.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number
            || !idEl.TryGetInt64(out var id))
        {
            _log.Write("[app] response without id: " + msg.GetRawText());
            return;
        }
        // Answers for unknown ids, such as calls whose caller already stopped waiting, are
        // dropped.
        if (!_pending.TryRemove(id, out var tcs)) return;
        // Only a literal true counts as success; a missing ok field becomes an error.
        if (msg.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True)
            tcs.TrySetResult(msg.TryGetProperty("result", out var r) ? r : default);
        else
            tcs.TrySetException(new BeamException(ReadError(msg) ?? new BeamError("protocol", "the core answered without an error")));
    }

    private void OnExited(int gen, int code)
    {
        // KillCurrent raises the generation, so the exit of a deliberately ended process never
        // reaches the restart logic.
        if (gen != _generation) return;
        _log.Write($"[app] core exited with code {code}");
        var fatal = _fatal;
        var wasAccepting = _accepting;
        _accepting = false;
        // Fails a start still waiting for ready, preferring the core's own fatal error.
        _ready?.TrySetException(new BeamException(fatal ?? new BeamError(
            "core_unavailable", $"the core stopped before it was ready (exit code {code})")));
        FailPending(new BeamError("core_unavailable", "the core stopped"));

        // Restarts follow only the loss of a core that had been accepting requests; failed starts
        // are reported by the start path.
        if (_stopping || !wasAccepting || State is CoreState.Stopped or CoreState.Starting or CoreState.Failed) return;
        if (_expectedExit && code == 0)
        {
            // Asked for - e.g. the core is replaced by a newer version. A plain exit, no
            // crash record: the restart loop comes back with fatal == null. A core that
            // then does not start is an ordinary restart failure, at fatal = null.
            _expectedExit = false;
            _restartNow = true;
            SetState(CoreState.Restarting, null);
            _ = Task.Run(RestartLoopAsync);
            return;
        }
        // These end in Failed at once, without a restart.
        if (fatal != null || code == 2 || code == 64)
        {
            // A configuration the core names as fatal, or a command-line usage error.
            SetState(CoreState.Failed, fatal ?? new BeamError("core_crashed", $"the core stopped (exit code {code})"));
            return;
        }
        // Records this crash before deciding.
        if (TooManyCrashes())
        {
            // TooManyCrashes fails once the count exceeds MaxCrashes, so the message names
            // MaxCrashes + 1.
            SetState(CoreState.Failed,
                new BeamError("core_crashed", $"the core stopped {_o.MaxCrashes + 1} times in a short time (last exit code {code})"));
            return;
        }
        SetState(CoreState.Restarting, new BeamError("core_crashed", $"the core stopped unexpectedly (exit code {code})"));
        _ = Task.Run(RestartLoopAsync);
    }

    /// <summary>
    /// Adds now, drops entries older than CrashWindow, then compares. With MaxCrashes 3, the fourth
    /// entry inside the window makes the count 4 and returns true.
    /// </summary>
    private bool TooManyCrashes()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            _crashes.Enqueue(now);
            while (_crashes.Count > 0 && now - _crashes.Peek() > _o.CrashWindow)
                _crashes.Dequeue();
            return _crashes.Count > _o.MaxCrashes;
        }
    }

    private async Task RestartLoopAsync()
    {
        while (!_stopping && !_life.IsCancellationRequested)
        {
            TimeSpan delay;
            lock (_lock)
                delay = _o.RestartDelays.Count == 0
                    ? TimeSpan.Zero
                    : _o.RestartDelays[Math.Min(_restartAttempt++, _o.RestartDelays.Count - 1)];
            // An expected exit restarts at once but still uses up one delay index.
            if (_restartNow) { _restartNow = false; delay = TimeSpan.Zero; }
            try { await Task.Delay(delay, _life.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            // Does not wait: if a start or stop holds the lock, that caller owns the process and
            // this loop ends.
            if (!await _startLock.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                // A state other than Restarting means StartAsync or StopAsync already took over.
                if (_stopping || State != CoreState.Restarting) return;
                // Restarts never repeat the extra arguments of the first start.
                await StartOnceAsync(_life.Token).ConfigureAwait(false);
                _log.Write("[app] core restarted");
                return;
            }
            catch (OperationCanceledException)
            {
                // Without disposal, the wait ended because the key store was not unlocked in time.
                if (!_life.IsCancellationRequested)
                    SetState(CoreState.Failed, new BeamError("key_store_unavailable", "the key store was not unlocked in time"));
                return;
            }
            catch (BeamException e)
            {
                _log.Write($"[app] restart failed: {e.Error}");
                // already_running is retried up to five times, with the usual delays.
                if (e.Code == "already_running" && ++_alreadyRunningRetries <= 5) continue;
                // Errors a retry cannot cure end in Failed.
                if (_fatal != null || e.Code is "core_missing" or "version_unsupported" or "key_missing")
                {
                    SetState(CoreState.Failed, e.Error);
                    return;
                }
                // Other failed restarts count as crashes; otherwise the loop tries again after the
                // next delay.
                if (TooManyCrashes())
                {
                    SetState(CoreState.Failed, new BeamError("core_crashed", "the core does not start: " + e.Error.Message));
                    return;
                }
            }
            finally { _startLock.Release(); }
        }
    }

    private void FailPending(BeamError error)
    {
        // Works on a snapshot of keys, and TryRemove keeps a response arriving at the same time
        // from completing a call twice.
        foreach (var id in _pending.Keys.ToArray())
            if (_pending.TryRemove(id, out var tcs))
                tcs.TrySetException(new BeamException(error));
    }

    /// <summary>
    /// Detaches the process and raises the generation under the lock, so its remaining lines and
    /// its exit are ignored. It then fails any ready wait and swallows errors from Kill and
    /// Dispose.
    /// </summary>
    private void KillCurrent()
    {
        IDaemonProcess? p;
        TaskCompletionSource<JsonElement>? ready;
        lock (_lock)
        {
            p = _proc;
            _proc = null;
            _generation++;
            _accepting = false;
            ready = _ready;
        }
        ready?.TrySetException(new BeamException("core_unavailable", "the core was ended"));
        if (p == null) return;
        try { p.Kill(); } catch { }
        try { p.Dispose(); } catch { }
    }

    // ----------------------------------------------------------------- requests

    /// <summary>Sends a request to the core and waits for its answer.</summary>
    public Task<JsonElement> CallAsync(string method, object? parameters = null, CancellationToken ct = default) =>
        CallCoreAsync(method, parameters, ct, false);

    /// <summary>
    /// allowNotReady lets StopProcessAsync send shutdown after it has already cleared _accepting.
    /// </summary>
    private async Task<JsonElement> CallCoreAsync(string method, object? parameters, CancellationToken ct, bool allowNotReady)
    {
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before writing, so a fast answer finds its entry.
        _pending[id] = tcs;
        try
        {
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                IDaemonProcess? p;
                lock (_lock) { p = _proc; }
                // Checked under the write lock, so a stop that has cleared the process or
                // _accepting stops later requests.
                if (p == null || !(allowNotReady || _accepting))
                    throw new BeamException("core_unavailable", "the core is not running");
                // One line per request with the fields t, id, method and params; params defaults
                // to an empty object.
                var data = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    t = "req",
                    id,
                    method,
                    @params = parameters ?? new { },
                }) + "\n");
                // Flushed so the core sees the whole line at once.
                await p.Input.WriteAsync(data, ct).ConfigureAwait(false);
                await p.Input.FlushAsync(ct).ConfigureAwait(false);
            }
            finally { _writeLock.Release(); }
            // If the request is already on stdin it will be executed even when the
            // caller stops waiting; the answer is then ignored.
            return await tcs.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        finally { _pending.TryRemove(id, out _); }
    }

    // ---------------------------------------------------------------- shutdown

    /// <summary>Asks the core to leave; the application can always finish shutting down.</summary>
    public async Task StopAsync()
    {
        // Set first so an exit happening now is not restarted.
        _stopping = true;
        // A start still waiting for ready is ended at once; it then releases the start lock that
        // the next line waits for.
        if (!_accepting) KillCurrent();
        await _startLock.WaitAsync().ConfigureAwait(false);
        try { await StopProcessAsync().ConfigureAwait(false); }
        finally { _startLock.Release(); }
        SetState(CoreState.Stopped, null);
    }

    /// <summary>
    /// Asks for shutdown for up to three seconds, then lets the host stop the process within
    /// StopGrace, and finally detaches it either way.
    /// </summary>
    private async Task StopProcessAsync()
    {
        _stopping = true;
        IDaemonProcess? proc;
        lock (_lock) { proc = _proc; }
        if (proc == null) return;
        if (!proc.Exited.IsCompleted)
        {
            try
            {
                // Cleared before sending, so new CallAsync requests are rejected while shutdown is
                // on its way.
                if (_accepting)
                {
                    _accepting = false;
                    await CallCoreAsync("shutdown", null, CancellationToken.None, allowNotReady: true)
                        .WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                }
            }
            catch (Exception e) { _log.Write("[app] shutdown request: " + e.Message); }
            // Holding the write lock keeps requests from being written while the process stops.
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try { await proc.StopAsync(_o.StopGrace).ConfigureAwait(false); }
            catch (Exception e) { _log.Write("[app] stopping the core: " + e.Message); }
            finally { _writeLock.Release(); }
            if (!proc.Exited.IsCompleted) _log.Write("[app] the core did not stop in time");
        }
        // Also raises the generation, so the exit is not taken for a crash.
        KillCurrent();
        FailPending(new BeamError("core_unavailable", "the core was stopped"));
    }

    /// <summary>
    /// Stop errors are ignored; cancelling _life then ends any restart loop before the host is
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await StopAsync().ConfigureAwait(false); } catch { }
        _life.Cancel();
        _host.Dispose();
        _life.Dispose();
    }

    /// <summary>
    /// The core's stderr goes to the log with its own prefix.
    /// </summary>
    private void OnStderrLine(string line) => _log.Write("[core] " + line);
}
