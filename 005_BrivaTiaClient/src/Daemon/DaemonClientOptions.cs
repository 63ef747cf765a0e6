/*
 * Immutable settings for a daemon client: several timeouts, a stop grace period, a restart delay
 * schedule and crash limits. Each has a default, and callers override them with object
 * initializers or `with` expressions.
 */
namespace BrivaTia.Client.Daemon;

public sealed record DaemonClientOptions
{
    public string ClientName { get; init; } = "BrivaTia";
    public TimeSpan ReadyTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan KeyStoreTimeout { get; init; } = TimeSpan.FromSeconds(160);
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan StopGrace { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// By default this holds five delays that grow from half a second to ten seconds.
    /// </summary>
    public IReadOnlyList<TimeSpan> RestartDelays { get; init; } =
        [
            TimeSpan.FromMilliseconds(500),
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
        ];
    public int MaxCrashes { get; init; } = 5;
    public TimeSpan CrashWindow { get; init; } = TimeSpan.FromMinutes(5);
}
