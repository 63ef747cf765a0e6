/*
 * Reads the KEY=value lines of os-release into a dictionary and picks a display name from it.
 * Lines with no '=', or with '=' first, are skipped. A later duplicate key overwrites the earlier
 * one. A missing or unreadable file leaves the dictionary empty.
 */
namespace BrivaTia.Platform;

/// <summary>The distribution this runs on, as os-release names it.</summary>
public static class OsRelease
{
    /// <summary>PRETTY_NAME, else NAME and VERSION_ID, else "Linux".</summary>
    public static string Describe(string path = "/etc/os-release")
    {
        var values = new Dictionary<string, string>();
        try
        {
            // Each value loses surrounding whitespace and then its quote marks, so NAME="Example"
            // becomes Example. Keys are kept exactly as written.
            foreach (var line in File.ReadLines(path))
                if (line.IndexOf('=') is > 0 and var at)
                    values[line[..at]] = line[(at + 1)..].Trim().Trim('"', '\'');
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return values.GetValueOrDefault("PRETTY_NAME") is { Length: > 0 } pretty ? pretty
            : values.GetValueOrDefault("NAME") is { Length: > 0 } name ? $"{name} {values.GetValueOrDefault("VERSION_ID")}".Trim()
            : "Linux";
    }
}
