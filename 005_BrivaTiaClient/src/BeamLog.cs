namespace BrivaTia.Client;

/// <summary>A log that appends timestamped lines to one file, making its folder first.</summary>
public sealed class BeamLog : IBeamLog, IDisposable
{
    /// <summary>A log that drops every line.</summary>
    public static IBeamLog None { get; } = new NoLog();

    private readonly StreamWriter _writer;
    private readonly object _lock = new();

    public BeamLog(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }

    public void Write(string line)
    {
        lock (_lock) _writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}");
    }

    public void Dispose()
    {
        lock (_lock) _writer.Dispose();
    }

    private sealed class NoLog : IBeamLog
    {
        public void Write(string line) { }
    }
}
