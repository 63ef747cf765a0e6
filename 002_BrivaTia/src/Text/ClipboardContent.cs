using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BrivaTia.Text;

/// <summary>What the local clipboard holds, in the only two forms beam text admits: text or an image as
/// PNG. Empty (both members null) means nothing beam text can send.</summary>
public sealed record ClipboardContent(string? Text, byte[]? Png)
{
    public static readonly ClipboardContent Empty = new(null, null);
    /// <summary>
    /// An empty string or a zero-length PNG counts as nothing to send.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(Text) && Png is not { Length: > 0 };
}

/// <summary>The Windows clipboard through WPF; reads and writes retry the COMException WPF raises
/// while another process briefly holds the clipboard.</summary>
public sealed class WindowsClipboard : IClipboardAccess
{
    public ClipboardContent Read() => Retry(() =>
    {
        // When both forms are present, text wins and the image is ignored.
        if (Clipboard.ContainsText(TextDataFormat.UnicodeText) is true
            && Clipboard.GetText(TextDataFormat.UnicodeText) is { Length: > 0 } text) return new(text, null);
        // Images are read as a bitmap and sent as PNG.
        if (Clipboard.ContainsImage() is true && Clipboard.GetImage() is { } image)
            return new(null, TextContent.EncodePng(image));
        return ClipboardContent.Empty;
    });

    /// <summary>
    /// copy: true leaves the data on the clipboard after this process exits.
    /// </summary>
    public void SetText(string text) => Retry(() => { Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, text), copy: true); return true; });

    static T Retry<T>(Func<T> action)
    {
        // There are five attempts in all, with 40 ms between them. The fifth COMException reaches
        // the caller.
        for (var attempt = 0; ; attempt++)
        {
            try { return action(); }
            catch (COMException) when (attempt < 4) { Thread.Sleep(40); }
        }
    }
}

/// <summary>PNG helpers without leaving WPF: measure and decode received payloads (bounded width)
/// for preview and copy.</summary>
internal static class Png
{
    public static (int Width, int Height) Size(byte[] png)
    {
        // DelayCreation reads the header without decoding pixels. Only the first frame is
        // measured.
        var frame = BitmapDecoder.Create(new MemoryStream(png), BitmapCreateOptions.DelayCreation,
            BitmapCacheOption.None).Frames[0];
        return (frame.PixelWidth, frame.PixelHeight);
    }

    public static BitmapSource Decode(byte[] png, int maxWidth)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes everything during EndInit, so the image never reads the stream
        // afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        // Only the width is capped, and the height keeps the aspect ratio: 2000×1000 with maxWidth
        // 500 decodes as 500×250.
        if (Size(png).Width > maxWidth) image.DecodePixelWidth = maxWidth;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
