using System.Globalization;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Styling;
using BrivaTia.Client.Resources;
using BrivaTia.Platform;

namespace BrivaTia.Foundation;

/// <summary>Binary byte sizes for the UI. Base-1024, with at most three significant digits:
/// 512 B, 99.9 KB, 143 MB.</summary>
public static class Formats
{
    private const long KiB = 1024;

    /// <summary>
    /// The list starts at KB because Scaled divides by 1024 once before its loop. Values past TB
    /// stay in TB with more digits.
    /// </summary>
    private static readonly string[] Units = ["size.kb", "size.mb", "size.gb", "size.tb"];

    /// <summary>`12 bytes`, `0 bytes`, `1.40 MB`, `12.3 MB`, ...</summary>
    public static string Size(long bytes) =>
        bytes is > -KiB and < KiB
            ? Strings.Format("size.bytes", bytes.ToString(CultureInfo.CurrentCulture))
            : Scaled(bytes);

    /// <summary>`12 bytes/s`, `94.2 KB/s`, `33.0 MB/s` — <see cref="Size"/> with "/s" tacked on.</summary>
    public static string Rate(double bytesPerSecond)
    {
        // NaN, infinities, zero and negative rates all read as "0 bytes/s".
        if (!double.IsFinite(bytesPerSecond) || bytesPerSecond <= 0)
            return Strings.Format("size.bytes", "0") + "/s";
        return bytesPerSecond < KiB
            ? Strings.Format("size.bytes", Math.Round(bytesPerSecond).ToString("0", CultureInfo.CurrentCulture)) + "/s"
            : Scaled(bytesPerSecond) + "/s";
    }

    private static string Scaled(double value)
    {
        // The sign is split off so Floor truncates toward zero for negatives as well: -1.999 KB
        // shows as -1.99 KB.
        string sign = value < 0 ? "-" : "";
        double v = Math.Abs(value) / KiB;
        var i = 0;
        // The unit changes at 1000, not 1024, so at most three digits ever show. 1010 KB becomes
        // 0.98 MB.
        while (v >= 1000 && i < Units.Length - 1)
        {
            v /= KiB;
            i++;
        }
        // Three significant digits, truncated — 99.99 shows as 99.9, not 100.
        string text = v < 10
            ? (Math.Floor(v * 100) / 100).ToString("0.00", CultureInfo.CurrentCulture)
            : v < 100
                ? (Math.Floor(v * 10) / 10).ToString("0.0", CultureInfo.CurrentCulture)
                : Math.Floor(v).ToString("0", CultureInfo.CurrentCulture);
        // The unit resource places the number in its own wording.
        return Strings.Format(Units[i], sign + text);
    }

    /// <summary>`15s`, `2m`, `1h`, `1h 30m` — hours alone when the minutes come out even.</summary>
    public static string TimeLeft(long seconds)
    {
        // A negative estimate reads as 0s.
        if (seconds < 0)
            seconds = 0;
        if (seconds < 60)
            return Strings.Format("duration.seconds", seconds);
        // Round up, so an estimate never reads as finished while a little remains.
        long minutes = (seconds + 59) / 60;
        // Because minutes round up, 3599 s gives 60 minutes and shows "1h". 3601 s gives 61
        // minutes and shows "1h 1m". 61 s shows "2m".
        if (minutes < 60)
            return Strings.Format("duration.minutes", minutes);
        long hours = minutes / 60;
        long rest = minutes % 60;
        return rest == 0
            ? Strings.Format("duration.hours", hours)
            : Strings.Format("duration.hoursMinutes", hours, rest);
    }

    /// <summary>
    /// "g" is the short date plus short time of the user's culture, shown in local time.
    /// </summary>
    public static string Date(DateTimeOffset when) =>
        when.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
}
