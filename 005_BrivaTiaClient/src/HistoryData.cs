using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrivaTia.Client;

/// <summary>One entry in an imported archive.</summary>
public sealed record HistoryFile
{
    public string Name { get; init; } = "";
    public string Path { get; init; } = "";
    // Defaults matter: an old entry may not say any of this.
    public bool IsFolder { get; init; }
    public long Size { get; init; }
    public string MediaType { get; init; } = "";
    public HistoryCategory Category { get; init; } = HistoryCategory.OtherFiles;
    // Is opening it by itself safe? A wrong "safe" is the dangerous mistake, so the default is always "no".
    public bool OpensSafely { get; init; }
    public bool Exists { get; init; }
}

/// <summary>One finished transfer, as it is kept. New fields carry defaults, so an old entry with a missing key loads rather than failing.</summary>
public sealed record HistoryEntry
{
    private readonly HistoryKind? _kind;

    public string EntryId { get; init; } = "";
    // The transfer it went with.
    public string TransferId { get; init; } = "";
    public string JobId { get; init; } = "";

    // Which side it is: what came to this device is a "Receive", and a record that does not say is treated as coming in.
    public TransferDirection Direction { get; init; } = TransferDirection.Receive;
    // Who it went with.
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public bool Guest { get; init; }

    // What kind of thing it was.
    [JsonPropertyName("kind")]
    public TransferKind ContentKind { get; init; } = TransferKind.Files;
    // What is in it, so the library can sort and find without reopening anything.
    public HistoryCategory Category { get; init; } = HistoryCategory.OtherFiles;
    public TransferOrigin? Origin { get; init; }

    /// <summary>
    /// The key here is "status" and not "state", which old entries rely on.
    /// </summary>
    [JsonPropertyName("status")]
    public TransferState State { get; init; } = TransferState.Completed;
    // Why it ended, and by whom.
    public BeamError Error { get; init; }
    public Actor? By { get; init; }

    public IReadOnlyList<string> Items { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Kept apart from Items, so the count can be larger than the list that was kept.
    /// </summary>
    public int ItemCount { get; init; }
    // The top level entries as the other end saw them, which for a folder is the folder and not its contents. Zero for entries that predate this.
    public int EntryCount { get; init; }
    public int FileCount { get; init; }
    public long TotalBytes { get; init; }
    public long StartedAt { get; init; }
    /// <summary>
    /// The stored key differs from the property name, so renaming either one breaks loading of
    /// stored entries.
    /// </summary>
    [JsonPropertyName("finished_at")]
    public long EndedAt { get; init; }
    public string Destination { get; init; } = "";
    public IReadOnlyList<string> SavedAs { get; init; } = Array.Empty<string>();
    public IReadOnlyList<HistoryFile> Files { get; init; } = Array.Empty<HistoryFile>();
    public IReadOnlyList<string> SourcePaths { get; init; } = Array.Empty<string>();
    public bool Verified { get; init; }
    // Is opening the result by itself safe?
    public bool OpensSafely { get; init; }
    // Is there anything here that a resend could repair?
    public bool CanRetry { get; init; }
    public string? TextExcerpt { get; init; }
    // The display split. Derived rather than stored, so an old entry has one.
    [JsonIgnore]
    public HistoryKind Kind
    {
        // Only when nothing said, which is the old entries: text with a link in it is a link, and anything that was not text is files.
        get => _kind ?? (ContentKind != TransferKind.Text ? HistoryKind.Files
            : Category == HistoryCategory.Links ? HistoryKind.Link : HistoryKind.Text);
        // Once set, this wins over the derivation above, even for an old entry.
        init => _kind = value;
    }
    [JsonIgnore]
    public long FinishedAt => EndedAt;

    // Where it is.
    [JsonIgnore]
    public IReadOnlyList<string> LocalPaths => Files.Count > 0 ? Files.Select(f => f.Path).ToList()
        : Direction == TransferDirection.Receive ? string.IsNullOrEmpty(Destination) ? Array.Empty<string>() : SavedAs.Select(n => System.IO.Path.Combine(Destination, n)).ToList() : SourcePaths;
    [JsonIgnore]
    public DateTimeOffset Started => BeamTime.FromUnix(StartedAt);
    [JsonIgnore]
    public DateTimeOffset Ended => EndedAt == 0 ? Started : BeamTime.FromUnix(EndedAt);

    // What it is, for display. Not stored separately, because it is already there.
    [JsonIgnore]
    public string DisplayName => BrivaTia.Client.TransferNames.Display(new TransferInfo { Items = Items, ItemCount = ItemCount, TopLevelNames = SourcePaths.Select(BrivaTia.Client.TransferNames.LastPart).ToList(), SavedAs = SavedAs });
}
