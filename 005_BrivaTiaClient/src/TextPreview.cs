/*
 * Immutable summary of a text: its size in bytes, characters and lines, content kind, found URLs,
 * removed control characters, and whether it is too large.
 */
using System.Collections.Generic;
using BrivaTia;

namespace BrivaTia.Client;

public sealed record TextPreview
{
    public int Bytes { get; init; }
    public int Characters { get; init; }
    public int Lines { get; init; }
    public TextKind Content { get; init; }
    public IReadOnlyList<string> Urls { get; init; } = [];
    /// <summary>
    /// Defaults to TextLimits.MaxBytes; TooLarge is stored separately and is not computed from
    /// Bytes and this limit.
    /// </summary>
    public int LimitBytes { get; init; } = TextLimits.MaxBytes;
    public bool TooLarge { get; init; }
    public int RemovedControlCharacters { get; init; }
}
