/*
 * Declares settings with a read-only Enabled flag and writable Install and LastSentDay strings.
 */
namespace BrivaTia.Direct;

public interface IInstallCountSettings
{
    bool Enabled { get; }
    string Install { get; set; }
    string LastSentDay { get; set; }
}
