using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BrivaTia.Foundation;

/// <summary>
/// An install count's <c>id</c>, chosen so one machine counts once however many products it runs.
/// </summary>
public static partial class InstallationId
{
    /// <summary>Where the machine id is looked for, in order.</summary>
    public static readonly string[] MachineIdFiles = ["/etc/machine-id", "/var/lib/dbus/machine-id"];

    /// <summary>The id for this product on this machine, or null with nothing to derive one from.</summary>
    public static string? FromMachineId(string product, string? machineId)
    {
        // Trimmed and lower-cased, so whitespace or letter case in the file doesn't change the id.
        // A null or blank input gives null.
        string source = (machineId ?? "").Trim().ToLowerInvariant();
        if (source.Length == 0)
            return null;
        // Hashed, so the id names the machine without revealing its machine id; shaped as a version-4 UUID.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            "belsarel.com installation\n" + product + "\n" + source));
        // The first 16 bytes of the 32-byte hash, which is the size of a UUID.
        byte[] octets = hash[..16];
        // Sets the version nibble to 4. The other bits stay from the hash.
        octets[6] = (byte)((octets[6] & 0x0F) | 0x40);
        // Sets the variant bits to binary 10, so the fourth group starts with 8, 9, a or b.
        octets[8] = (byte)((octets[8] & 0x3F) | 0x80);
        string hex = Convert.ToHexStringLower(octets);
        // Groups the 32 hex digits as 8-4-4-4-12, giving 36 characters that match Form.
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>The trimmed id in <paramref name="files"/>, in order; blanks and unreadable files are skipped.</summary>
    public static string? ReadMachineId(IEnumerable<string>? files = null)
    {
        // By default /etc/machine-id is tried before the D-Bus copy.
        files ??= MachineIdFiles;
        foreach (string file in files)
        {
            try
            {
                if (!File.Exists(file))
                    continue;
                // The whole file is read and trimmed, so a trailing newline is dropped.
                string line = File.ReadAllText(file).Trim();
                if (line.Length > 0)
                    return line;
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }
        }
        // With null here, For falls back to the product's own id.
        return null;
    }

    /// <summary>
    /// The installation id to ping with: derived from the machine id — same machine, same id — and
    /// the product's own fallback id where there's no <c>machine-id</c>. Lower-cased.
    /// </summary>
    public static string For(string product, Func<string> fallback, IEnumerable<string>? machineIdFiles = null) =>
        FromMachineId(product, ReadMachineId(machineIdFiles)) ?? fallback().ToLowerInvariant();

    /// <summary>True for the canonical 36-character lower-case hyphenated v4 form.</summary>
    public static bool IsValid(string? id) => id is not null && Form().IsMatch(id);

    /// <summary>
    /// This matches exactly what FromMachineId produces. A fallback id not in this lower-case v4
    /// shape fails it.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$")]
    private static partial Regex Form();
}
