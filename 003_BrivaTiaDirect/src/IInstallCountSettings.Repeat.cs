/*
 * Settings contract holding an enabled flag plus writable install and last-sent-day strings.
 */
using System.Net.Http;
using System.Text.Json;

namespace BrivaTia.Direct;

public interface IInstallCountSettings
{
    bool Enabled { get; }
    string Install { get; set; }
    string LastSentDay { get; set; }
}
