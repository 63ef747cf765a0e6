using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using BrivaTia.Client;
using BrivaTia.Client.Daemon;
using BrivaTia.Client.Local;

namespace BrivaTia.LinuxHost;

/// <summary>
/// Starts the core on Linux and ends it with SIGTERM.
/// </summary>
/// <remarks>
/// <para>Every core is created on one starter thread, so starts are serialized there.</para>
/// <para>Dispose sends SIGTERM to every core still running and kills each one that has not
/// exited within <see cref="TermGrace"/>.</para>
/// <para>A signal is sent only to a process that <see cref="Process.HasExited"/> does not
/// report as exited.</para>
/// </remarks>
[SupportedOSPlatform("linux")]
public sealed class LinuxDaemonHost : IDaemonHost
{
    /// <summary>kill(2)'s number for SIGTERM.</summary>
    private const int SIGTERM = 15;

    /// <summary>kill(2) from the C library.</summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    private readonly StarterThread _thread = new();
    private readonly Starter _starter;
    private readonly object _lock = new();
    private bool _disposed;

    /// <param name="launch">What starting the core needs, resolved by <see cref="DaemonLaunch.Resolve"/>.</param>
    public LinuxDaemonHost(DaemonLaunch launch) => _starter = new Starter(launch);

    /// <inheritdoc />
    public DaemonLaunch Launch => _starter.Launch;

    /// <inheritdoc />
    public IDaemonProcess Start(Action<string> stderrLine) => Start(stderrLine, Array.Empty<string>());

    /// <inheritdoc />
    public IDaemonProcess Start(Action<string> stderrLine, IReadOnlyList<string> extraArguments)
    {
        lock (_lock) ObjectDisposedException.ThrowIf(_disposed, this);
        return _thread.Invoke(() =>
        {
            // Prepared on every start, so a data directory removed since the last start is made
            // again before the core runs.
            PrepareDataDir(Launch.DataDir);
            try
            {
                return _starter.Start(stderrLine, extraArguments);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // Process.Start reports an executable it cannot run as Win32Exception. It is
                // turned into a BeamException with the code "core_unavailable" and any execute-bit
                // note.
                throw new BeamException("core_unavailable",
                    Path.GetFileName(Launch.FileName) + " could not be started: " + e.Message + ExecuteHint(Launch.FileName));
            }
        });
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
        }
        _starter.EndAll();
        _thread.Dispose();
    }

    /// <summary>Makes the core's data directory and the directory above it, for the user only.</summary>
    internal static void PrepareDataDir(string dataDir)
    {
        // The parent is made on its own so that it is also created with the user-only mode.
        // Directories that already exist keep their modes.
        var path = Path.GetDirectoryName(Path.GetFullPath(dataDir));
        if (path is not null && !Directory.Exists(path))
            Directory.CreateDirectory(path, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        if (!Directory.Exists(dataDir))
            Directory.CreateDirectory(dataDir, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
    }

    /// <summary>The note a missing executable bit earns, where there is one to earn it.</summary>
    private static string ExecuteHint(string file)
    {
        // Failing to read the mode gives no note, so the start error is reported unchanged.
        try { return (File.GetUnixFileMode(file) & UnixFileMode.UserExecute) == 0 ? " (the file is not marked as executable)" : ""; }
        catch (IOException) { return ""; }
        catch (UnauthorizedAccessException) { return ""; }
    }

    // A process that can no longer be queried counts as exited.
    private static bool HasExited(Process process)
    {
        // Process.HasExited throws InvalidOperationException when no process is associated.
        try { return process.HasExited; } catch (InvalidOperationException) { return true; }
    }

    private static void Terminate(Process process)
    {
        if (HasExited(process)) return;
        // kill's return value is ignored. A process that has gone away is left to the exit checks
        // that follow.
        try { kill(process.Id, SIGTERM); }
        catch (InvalidOperationException) { /* reaped in the instant it was looked at */ }
    }

    /// <summary>How long a core is given to exit after SIGTERM.</summary>
    public static readonly TimeSpan TermGrace = TimeSpan.FromSeconds(2);

    /// <summary>The one thread processes are created on.</summary>
    private sealed class StarterThread : IDisposable
    {
        private readonly Thread _thread;
        private readonly BlockingCollection<Action> _work = new();

        public StarterThread()
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "BrivaTia core starter" };
            _thread.Start();
        }

        private void Run()
        {
            // Ends once CompleteAdding has been called and the queued work has drained. Being a
            // background thread, it never holds the app open.
            foreach (var work in _work.GetConsumingEnumerable()) work();
        }

        /// <summary>Runs <paramref name="f"/> on the thread, waits for it, and rethrows what it threw.</summary>
        public T Invoke<T>(Func<T> f)
        {
            // A call made on the starter thread itself runs inline. Queueing it would wait on work
            // that thread can never reach.
            if (Environment.CurrentManagedThreadId == _thread.ManagedThreadId) return f();
            var result = default(T)!;
            ExceptionDispatchInfo? error = null;
            using var done = new ManualResetEventSlim();
            _work.Add(() =>
            {
                try { result = f(); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                finally { done.Set(); }
            });
            // ExceptionDispatchInfo rethrows the starter's exception with its original stack
            // trace.
            done.Wait();
            error?.Throw();
            return result!;
        }

        public void Dispose() => _work.CompleteAdding();
    }

    /// <summary>The Host's starter: remembers what is running and ends it.</summary>
    private sealed class Starter : ProcessDaemonHost
    {
        private readonly List<Process> _running = [];

        public Starter(DaemonLaunch launch) : base(launch) { }

        /// <summary>Forgets the exited processes and remembers the new one.</summary>
        protected override void OnStarted(Process process, Action<string> log)
        {
            lock (_running)
            {
                // Pruning on each start keeps the list to cores that may still be running plus the
                // new one.
                _running.RemoveAll(p => HasExited(p));
                _running.Add(process);
            }
        }

        /// <summary>
        /// The base end with what is left of <paramref name="grace"/> after <see cref="TermGrace"/>,
        /// then a SIGTERM to a core still running and a wait of up to <see cref="TermGrace"/> for it.
        /// </summary>
        protected override async Task EndGentlyAsync(Process process, TimeSpan grace)
        {
            // The whole end stays within grace. With a grace of 5s, the base gets 3s and SIGTERM
            // gets 2s. With a grace of 2s or less, the base gets zero.
            var left = grace - TermGrace;
            await base.EndGentlyAsync(process, left > TimeSpan.Zero ? left : default);
            if (HasExited(process)) return;

            Terminate(process);
            // A timeout is not an error here: the core is simply left running.
            try { await process.WaitForExitAsync().WaitAsync(TermGrace); }
            catch (TimeoutException) { }
            catch (InvalidOperationException) { /* reaped in the instant between the checks */ }
        }

        /// <summary>Terminates what is still running and kills each core that has not exited within <see cref="TermGrace"/>.</summary>
        /// <remarks>
        /// All the terminates go out first, so the cores stop on one deadline instead of one
        /// core's grace after another's.
        /// </remarks>
        public void EndAll()
        {
            Process[] running;
            lock (_running)
            {
                // Taken and cleared under the lock, so a second EndAll finds nothing. The signals
                // go out after the lock is released.
                running = _running.Where(p => !HasExited(p)).ToArray();
                _running.Clear();
            }
            foreach (var p in running) Terminate(p);
            // One deadline for all cores. With three cores, the waits together last at most about
            // 2s, not 6s.
            var deadline = DateTime.UtcNow + TermGrace;
            foreach (var p in running)
            {
                var left = deadline - DateTime.UtcNow;
                // Once the deadline has passed, the remaining cores are killed without waiting.
                try { if (left <= TimeSpan.Zero || !p.WaitForExit(left)) KillNow(p); }
                catch (InvalidOperationException) { /* reaped in the instant it was looked at */ }
            }
        }
    }
}
