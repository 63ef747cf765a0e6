using BrivaTia.Client;

namespace BrivaTia.Text;

/// <summary>
/// What is about to leave, before anything transmits. Built from the typed field
/// or from a clipboard read; the type is decided at this point and is all the
/// handshake needs.
/// </summary>
public sealed record SendItem(string Text, TextKind Hint, bool FromClipboard,
                              string? ImagePath = null, int Width = 0, int Height = 0,
                              long Bytes = 0L)
{
    public static SendItem Of(string text, bool fromClipboard = false)
    {
        // A link is stored trimmed, because that is what the check accepted. Plain text keeps its
        // whitespace exactly.
        if (TextRules.WebLink(text) is not null)
            return new SendItem(text.Trim(), TextKind.Link, fromClipboard);
        return new SendItem(text, TextKind.Text, fromClipboard);
    }

    /// <summary>A picture file to hand over as an image; <see cref="Discard"/> removes it afterwards.</summary>
    public static SendItem Picture(string path, int width, int height, long bytes,
                                   Action discard) =>
        new(null!, default, true, path, width, height, bytes) { Discard = discard };

    /// <summary>
    /// A picture carries a null Text despite the non-null type, and the default Hint; check this
    /// before reading Text.
    /// </summary>
    public bool IsPicture => ImagePath is not null;

    public Action? Discard { get; init; }
}
