/*
 * Immutable record of a text message that wraps its transfer details and exposes shortcut
 * properties over them. The computed shortcuts are marked JsonIgnore, so only the stored fields
 * are serialized, and Kind is written under the JSON name content.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrivaTia.Client;

using BrivaTia;

public sealed record TextMessage
{
    /// <summary>
    /// Defaults to a new TransferInfo, so the shortcuts below have a transfer to read when none is
    /// set.
    /// </summary>
    public TransferInfo Transfer { get; init; } = new();
    public string Text { get; init; } = "";
    public int Characters { get; init; }
    public int Lines { get; init; }
    [JsonPropertyName("content")]
    public TextKind Kind { get; init; }
    public TextKind? SenderHint { get; init; }
    public IReadOnlyList<string> Urls { get; init; } = [];
    public bool AutoAccepted { get; init; }

    [JsonIgnore]
    public string MessageId => Transfer.TransferId;
    [JsonIgnore]
    public string DeviceId => Transfer.DeviceId;
    [JsonIgnore]
    public string DeviceName => Transfer.DeviceName;
    /// <summary>
    /// Falls back to the start time when the transfer has no finish time.
    /// </summary>
    [JsonIgnore]
    public long ReceivedAt => Transfer.FinishedAt ?? Transfer.StartedAt;
    [JsonIgnore]
    public DateTimeOffset Received => BeamTime.FromUnix(ReceivedAt);
}
