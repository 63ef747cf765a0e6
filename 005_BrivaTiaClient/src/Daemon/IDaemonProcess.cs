namespace BrivaTia.Client.Daemon;

/// <summary>A running core process: its pipes, its exit and the ways to end it.</summary>
public interface IDaemonProcess : IDisposable
{
    /// <summary>
    /// Null when the process id can no longer be read.
    /// </summary>
    int? ProcessId { get; }
    Stream Input { get; }
    Stream Output { get; }
    /// <summary>
    /// Completes with the exit code, or -1 when it could not be read.
    /// </summary>
    Task<int> Exited { get; }
    void Kill();
    Task StopAsync(TimeSpan grace);
}
