using System.Globalization;
using System.Text;
using BrivaTia.Client;
using BrivaTia.Platform;

namespace BrivaTia.Text;

/// <summary>
/// Copy to and from text. A link is text that is a link on its own; it is never
/// deduced from its writing elsewhere.
/// </summary>
public static class TextRules
{
    /// <summary>The longest text that is still taken for a link.</summary>
    public const int MaxLinkLength = 8192;

    /// <summary>
    /// The web link when the text is, by itself, one: no embedded spaces, no scheme
    /// tricks, no local or private address. Null otherwise.
    /// </summary>
    public static Uri? WebLink(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text.Trim();
        // The limit applies after trimming, so surrounding whitespace does not count against the
        // 8192 characters.
        if (trimmed.Length > MaxLinkLength) return null;

        // Spaces, tabs and so on inside the text make it more than a link: "this
        // is a link: https://x" is text, and a press on "Open" goes to what was
        // typed rather than inventing a URL out of nothing.
        foreach (var c in trimmed)
        {
            // Any whitespace or control character anywhere, not only spaces, disqualifies the
            // text.
            if (char.IsWhiteSpace(c) || char.IsControl(c)) return null;
            if (IsDirectionMark(c)) return null;
        }

        // Relative texts are rejected here; Launcher.IsWebAddress decides which absolute addresses
        // count as web links.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return null;
        return Launcher.IsWebAddress(uri) ? uri : null;
    }

    /// <summary>
    /// The invisible marks a link may smuggle in. What the identity check applies
    /// to a name a person trusts applies to a link that is about to be opened.
    /// </summary>
    public static bool IsDirectionMark(char c)
    {
        switch (c)
        {
            // Zero-width characters, left-to-right and right-to-left marks, word joiner and
            // byte-order mark.
            case '\u200b' or '\u200c' or '\u200d' or '\u200e' or '\u200f' or '\u2060' or '\ufeff':
            // Bidirectional embedding, override and isolate controls, which can reorder how a link
            // is displayed.
            case >= '\u202a' and <= '\u202e' or >= '\u2066' and <= '\u2069':
                return true;
            default:
                return false;
        }
    }

    /// <summary>What counts as a link, for the peer to keep it that way.</summary>
    public static TextKind Classify(string? text) =>
        WebLink(text) is not null ? TextKind.Link : TextKind.Text;

    /// <summary>
    /// The host exactly as its writing shows it, lowercase and punycoded for the
    /// international ones, so the dialog cannot show one host and open another.
    /// </summary>
    public static string PlainHost(Uri uri) => uri.IdnHost;

    /// <summary>The number as a person counts it, for the limit display.</summary>
    public static int Characters(string text) => new StringInfo(text).LengthInTextElements;

    public static int Bytes(string text) => Encoding.UTF8.GetByteCount(text);

    /// <summary>A name for the saved file derived from the device, with no path parts.</summary>
    public static string SafeFileName(string name)
    {
        // Separators, control and direction marks become spaces, then outer spaces and dots go;
        // "a/b:c" becomes "a b c".
        var safe = new string(name.Select(c =>
            c is '/' or '\\' or ':' || char.IsControl(c) || IsDirectionMark(c) ? ' ' : c).ToArray()).Trim().Trim('.');
        // Capped at 80 characters and trimmed again, since the cut can end on a space.
        if (safe.Length > 80) safe = safe[..80].Trim();
        // A name that is left empty falls back to "Beam".
        return safe.Length == 0 ? "Beam" : safe;
    }
}
