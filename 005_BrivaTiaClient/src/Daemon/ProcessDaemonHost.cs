using System.Diagnostics;
using System.Text;
using BrivaTia.Client.Local;

namespace BrivaTia.Client.Daemon;

/// <summary>Starts the real core process. Linked into the product, never into tests.</summary>
public class ProcessDaemonHost : IDaemonHost
{
    private readonly DaemonLaunch _launch;
    public ProcessDaemonHost(DaemonLaunch launch) => _launch = launch;

    public DaemonLaunch Launch => _launch;

    /// <summary>Called once the child is running, before its diagnostics pump starts.
    /// Supervision (a Job Object) attaches here, on the real process — so the core is born under
    /// Beam's wing and a nested core is never itself enrolled.</summary>
    protected virtual void OnStarted(Process process, Action<string> log) { }

    /// <summary>End the core gently: stop promising, finish open connections, close its keyring —
    /// so later launches don't see an unclean exit. Stdin closing is the core's shutdown request
    /// (the shell may never type it, and Windows has no graceful "end" for a console child). We
    /// give it a grace period, but a core stuck inside a connection's forced teardown must not
    /// hold the host up indefinitely.</summary>
    protected virtual async Task EndGentlyAsync(Process process, TimeSpan grace)
    {
        // Closing stdin is the shutdown request; if the pipe is already broken the wait below
        // still runs.
        try { process.StandardInput.Close(); } catch { }
        // WaitAsync bounds only this wait; on timeout the process keeps running and StopAsync
        // falls through to KillNow.
        try { await process.WaitForExitAsync().WaitAsync(grace); }
        catch (TimeoutException) { /* too slow to leave nicely */ }
    }

    /// <summary>Forced end: the whole tree (WebView2 or MSIX plumbing may have children).</summary>
    protected virtual void KillNow(Process process)
    {
        // Kill throws if the process has already exited; that race is swallowed so stopping a dead
        // core is a no-op.
        try { process.Kill(entireProcessTree: true); } catch { }
    }

    public IDaemonProcess Start(Action<string> stderrLine) => Start(stderrLine, Array.Empty<string>());

    public IDaemonProcess Start(Action<string> stderrLine, IReadOnlyList<string> extraArguments)
    {
        // Checked up front so a missing binary reports CoreMissing with its path rather than a
        // generic start failure.
        if (!File.Exists(_launch.FileName))
            throw new BeamException(ErrorCodes.CoreMissing,
                Path.GetFileName(_launch.FileName) + " was not found at " + _launch.FileName);

        // The data directory must exist before the core starts; CreateDirectory does nothing if it
        // already does.
        Directory.CreateDirectory(_launch.DataDir);

        // Shell execute must be off for redirection, and UTF-8 without BOM keeps a byte-order mark
        // out of the first bytes of each pipe.
        var psi = new ProcessStartInfo(_launch.FileName)
        {
            WorkingDirectory = Path.GetDirectoryName(_launch.FileName) ?? string.Empty,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
        };
        // Launch arguments come first and extra ones after, so callers can only append to the
        // configured command line.
        foreach (var a in _launch.Arguments()) psi.ArgumentList.Add(a);
        foreach (var a in extraArguments) psi.ArgumentList.Add(a);
        // Keeps colour escape codes out of stderr lines that are forwarded as plain text.
        psi.Environment["NO_COLOR"] = "1";

        var p = new Process { StartInfo = psi };
        // Data is null at end of stream; that final event is skipped rather than forwarded as an
        // empty line.
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) stderrLine(e.Data); };
        if (!p.Start()) throw new BeamException(ErrorCodes.CoreUnavailable, "the core did not start");
        // Supervision failure is logged but not fatal: the core still runs, only unsupervised.
        try { OnStarted(p, stderrLine); }
        catch (Exception ex) { stderrLine("[app] supervision: " + ex.Message); }
        // Reading starts after OnStarted so supervision attaches before any stderr line is
        // forwarded.
        p.BeginErrorReadLine();
        return new Running(p, this);
    }

    public virtual void Dispose() { }

    private sealed class Running(Process p, ProcessDaemonHost host) : IDaemonProcess
    {
        /// <summary>
        /// Started at construction so Exited is one shared task, whoever awaits it and whenever.
        /// </summary>
        private readonly Task<int> _exited = WaitAsync(p);

        public async Task StopAsync(TimeSpan grace)
        {
            // A core that already exited is left alone; neither the gentle end nor the kill runs.
            if (p.HasExited) return;
            try { await host.EndGentlyAsync(p, grace); } catch (Exception) { }
            // Anything still alive after the gentle attempt, whether timed out or failed, is
            // killed with its whole tree.
            if (!p.HasExited) host.KillNow(p);
        }

        private static async Task<int> WaitAsync(Process p)
        {
            await p.WaitForExitAsync();
            // ExitCode can throw when it is unavailable; -1 then stands for an unknown exit code.
            try { return p.ExitCode; } catch { return -1; }
        }

        /// <summary>
        /// Id throws once the process is gone or was never started, so null means no id is
        /// available.
        /// </summary>
        public int? ProcessId { get { try { return p.Id; } catch { return null; } } }
        public Stream Input => p.StandardInput.BaseStream;
        public Stream Output => p.StandardOutput.BaseStream;
        public Task<int> Exited => _exited;
        public void Kill() => host.KillNow(p);
        public void Dispose()
        {
            // Dispose always kills a still-running core, so disposing without StopAsync is a hard
            // stop.
            try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
            p.Dispose();
        }
    }
}
