using System;
using System.Collections.Generic;
using System.Linq;
using BrivaTia.Client;

namespace BrivaTia.History;

/// <summary>
/// Waar het logboekvenster en de app-interface het over eens zijn: wat een keuze uit<i>alles</i>haalt
/// en in welke volgorde dat gebeurt.
/// </summary>
public static class HistoryFilter
{
    /// <summary>
    /// Alle namen van een item: de onderdelen, de namen waaronder ze bewaard zijn en het laatste deel
    /// van elk bronpad, zonder lege en zonder dubbele.
    /// </summary>
    public static IEnumerable<string> Names(HistoryEntry entry) =>
        entry.Items.Concat(entry.SavedAs).Concat(entry.SourcePaths.Select(TransferNames.LastPart))
             .Where(n => n.Length > 0)
             .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Zet de keuzes uit het venster om in een zoekvraag aan de service.</summary>
    public static HistoryQuery Query(string text, TransferDirection? direction, string deviceId,
                                     bool guestsOnly = false, HistoryCategory? category = null,
                                     TransferState? status = null, HistoryPeriod period = default, DateTimeOffset now = default) =>
        new()
        {
            Query = string.IsNullOrWhiteSpace(text) ? null : text.Trim(),
            Direction = direction,
            DeviceId = guestsOnly ? null : deviceId,
            Guest = guestsOnly ? true : null,
            Category = category,
            Status = status,
            Since = Since(period, now),
        };

    /// <summary>Vanaf wanneer het telt, als unix-secondenpunt: <c>null</c> voor<see cref="HistoryPeriod.AnyTime"/>.</summary>
    public static long? Since(HistoryPeriod period, DateTimeOffset now) => period switch
    {
        HistoryPeriod.Today => new DateTimeOffset(now.ToLocalTime().Date, now.ToLocalTime().Offset).ToUnixTimeSeconds(),
        HistoryPeriod.Last7Days => now.AddDays(-7).ToUnixTimeSeconds(),
        HistoryPeriod.Last30Days => now.AddDays(-30).ToUnixTimeSeconds(),
        _ => null,
    };
}
