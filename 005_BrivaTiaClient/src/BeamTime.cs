namespace BrivaTia.Client;

/// <summary>
/// The wire time for transfer records: unix seconds.
/// </summary>
public static class BeamTime
{
    /// <summary>
    /// Throws ArgumentOutOfRangeException for seconds outside the range DateTimeOffset can hold;
    /// the result always has a zero offset.
    /// </summary>
    public static DateTimeOffset FromUnix(long seconds) =>
        DateTimeOffset.FromUnixTimeSeconds(seconds);

    /// <summary>The current time in unix seconds.</summary>
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
