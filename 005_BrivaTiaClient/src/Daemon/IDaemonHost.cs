namespace BrivaTia.Client.Daemon;

/// <summary>The points where a test replaces the real process.</summary>
public interface IDaemonHost : IDisposable
{
    /// <param name="stderrLine">Called, off the caller's thread, for every line the process writes to stderr.</param>
    IDaemonProcess Start(Action<string> stderrLine);

    /// <summary>
    /// Starts like <see cref="Start(Action{string})"/>, with extra arguments behind the
    /// core's own. Exists for launches that belong to one start only - the browser
    /// extension restarting the client must be able to tell the core why it started,
    /// and a later crash restart must not repeat that.
    /// Hosts that cannot add arguments say so by throwing.
    /// </summary>
    IDaemonProcess Start(Action<string> stderrLine, IReadOnlyList<string> extraArguments)
    {
        // Only a non-empty list needs support; an empty one behaves like the plain start.
        if (extraArguments.Count != 0) throw new NotSupportedException("this host cannot add start arguments");
        return Start(stderrLine);
    }
}
