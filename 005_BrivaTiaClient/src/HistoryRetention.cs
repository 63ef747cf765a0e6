namespace BrivaTia.Client;

/// <summary>The history keep-policy values; no enum, the wire value is the name.</summary>
public static class HistoryRetention
{
    public const string Off = "off";

    public const string Days7 = "7d";

    public const string Days30 = "30d";

    public const string Days90 = "90d";

    public const string Forever = "forever";

    /// <summary>
    /// Also the fallback Keep uses for an unknown value.
    /// </summary>
    public const string Default = Days30;

    /// <summary>
    /// Validation list for history_retention; a new policy must be added here and in Keep.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Off,
        Days7,
        Days30,
        Days90,
        Forever,
    ];

    /// <summary>How long a time-closed log entry is kept under a policy: zero for off (never
    /// keeps), null for forever, the named span otherwise. An unknown policy keeps 30 days.</summary>
    public static TimeSpan? Keep(string value) => value switch
    {
        Off => TimeSpan.Zero,
        Days7 => TimeSpan.FromDays(7),
        Days30 => TimeSpan.FromDays(30),
        Days90 => TimeSpan.FromDays(90),
        Forever => null,
        _ => Keep(Days30),
    };
}
