namespace BrivaTia.Client;

/// <summary>
/// How long History keeps a completed transfer's <b>metadata</b>.
/// </summary>
public static class HistoryRetention
{
    /// <summary>
    /// These strings are the wire values that settings checks accept.
    /// </summary>
    public const string Off = "off";
    public const string Days7 = "7d";
    public const string Days30 = "30d";
    public const string Days90 = "90d";
    public const string Forever = "forever";

    /// <summary>The default keeps a month.</summary>
    public const string Default = Days30;

    /// <summary>
    /// Only these five values pass the settings check. Keep treats any other value as Default, 30
    /// days.
    /// </summary>
    public static readonly IReadOnlyList<string> All = new[] { Off, Days7, Days30, Days90, Forever };

    /// <summary>How long metadata is kept; <c>null</c> keeps it forever.</summary>
    public static TimeSpan? Keep(string value) => value switch
    {
        Off => TimeSpan.Zero,
        Days7 => TimeSpan.FromDays(7),
        Days30 => TimeSpan.FromDays(30),
        Days90 => TimeSpan.FromDays(90),
        Forever => null,
        _ => Keep(Default)
    };
}
