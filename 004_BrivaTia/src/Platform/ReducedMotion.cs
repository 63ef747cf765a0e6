using System.Diagnostics;
using System.Globalization;

namespace BrivaTia.Platform;

/// <summary>
/// Whether the desktop asks for reduced motion on Linux, read from Plasma's <c>kdeglobals</c> or
/// GNOME's <c>enable-animations</c> setting.
/// </summary>
public static class ReducedMotion
{
    static bool s_gsettings;
    static bool s_reading;
    static DateTime s_readAt;

    /// <summary>
    /// The application's own override stands over everything, then Plasma's setting on a KDE desktop,
    /// and GNOME's otherwise. GNOME's is read in the background at most every five seconds, since this
    /// is checked every frame the receive list moves.
    /// </summary>
    public static bool IsOn
    {
        get
        {
            // Only "1" and "0" decide; any other value, or none at all, defers to the desktop.
            switch (Environment.GetEnvironmentVariable("BELSAREL_REDUCE_MOTION"))
            {
                case "1": return true;
                case "0": return false;
            }
            // Only a clean Plasma reading stands over GNOME's setting; a missing or unrecognised one
            // falls back to GNOME.
            if (SystemAppearance.IsKde)
            {
                var kde = DesktopMotion.OffInKdeGlobals(ReadKdeGlobals());
                if (kde is not null)
                {
                    return kde.Value;
                }
            }
            RefreshGSettings();
            // Returns the last value a background read produced, which is false until the first
            // read finishes.
            return s_gsettings;
        }
    }

    /// <summary>The user's <c>kdeglobals</c>, from <c>XDG_CONFIG_HOME</c> or <c>~/.config</c>, or
    /// <c>null</c> where there is none or it cannot be read.</summary>
    static string? ReadKdeGlobals()
    {
        try
        {
            var home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var path = Path.Combine(
                home is { Length: > 0 } xdg ? xdg : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config"),
                "kdeglobals");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch
        {
            return null;
        }
    }

    static void RefreshGSettings()
    {
        // s_readAt is stamped when a read starts, so a read that fails also waits out the five
        // seconds.
        if (!OperatingSystem.IsLinux() || s_reading || DateTime.UtcNow - s_readAt < TimeSpan.FromSeconds(5))
        {
            return;
        }
        s_reading = true;
        s_readAt = DateTime.UtcNow;
        _ = Task.Run(async () =>
        {
            try
            {
                var start = new ProcessStartInfo("gsettings", "get org.gnome.desktop.interface enable-animations")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                };
                using var process = Process.Start(start);
                // When no process starts, the value from the last successful read stands.
                if (process is null)
                {
                    return;
                }
                // The output read is cancelled after two seconds, and the catch below takes that
                // as no answer.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Output that is neither "true" nor "false" counts as motion allowed.
                s_gsettings = DesktopMotion.OffInGSettings(
                    await process.StandardOutput.ReadToEndAsync(timeout.Token)) ?? false;
            }
            catch
            {
                // No gsettings, or no answer in time.
            }
            finally
            {
                // Cleared however the read ended, so the next refresh after five seconds can run.
                s_reading = false;
            }
        });
    }
}

public static class DesktopMotion
{
    /// <summary>
    /// What the <c>AnimationDurationFactor</c> in the <c>[KDE]</c> group of a given <c>kdeglobals</c> says:
    /// <c>true</c> where it is 0 or less, <c>false</c> where it is above, and <c>null</c> where it is
    /// missing or not a number.
    /// </summary>
    public static bool? OffInKdeGlobals(string? kdeglobals)
    {
        if (kdeglobals is null)
        {
            return null;
        }
        var inKdeGroup = false;
        // Splitting on '\n' and trimming each line also strips the '\r' from files with CRLF
        // endings.
        foreach (var raw in kdeglobals.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('['))
            {
                // Any group header ends the [KDE] group, and only a header reading exactly [KDE]
                // opens it.
                inKdeGroup = line == "[KDE]";
            }
            else if (inKdeGroup && line.StartsWith("AnimationDurationFactor", StringComparison.Ordinal))
            {
                var equals = line.IndexOf('=');
                // The prefix test alone would accept a key such as "AnimationDurationFactorX"; the
                // name before '=' must match exactly.
                if (equals < 0 || line[..equals].Trim() != "AnimationDurationFactor")
                {
                    continue;
                }
                // The invariant culture reads "0.5" the same way in every locale.
                // "AnimationDurationFactor=0" gives true and "=0.5" gives false, and the first
                // such key in [KDE] decides.
                if (!double.TryParse(line[(equals + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var factor))
                {
                    return null;
                }
                return factor <= 0;
            }
        }
        return null;
    }

    /// <summary>
    /// What <c>gsettings get org.gnome.desktop.interface enable-animations</c> printed: animations
    /// turned off is reduced motion, and anything but <c>true</c> or <c>false</c> says nothing.
    /// </summary>
    public static bool? OffInGSettings(string? value) => value?.Trim() switch
    {
        "false" => true,
        "true" => false,
        _ => null,
    };
}
