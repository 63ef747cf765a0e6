using System.Collections.Concurrent;
using Avalonia.Media.Imaging;

namespace BrivaTia.Platform;

/// <summary>A preview for a history row; a null Image keeps the row's symbol.</summary>
public sealed record Thumbnail(Bitmap? Image);

public interface IThumbnails
{
    /// <summary>The desktop's cached thumbnail of the file, or, for a file whose bytes were verified,
    /// one decoded from the file itself.</summary>
    Task<Thumbnail> GetAsync(string path, bool verified);
}

public static class Thumbnails
{
    /// <summary>The side the history rows ask for: the freedesktop "normal" flavor.</summary>
    const int RowSize = 128;

    public static IThumbnails ForDesktop(string? root = null) => new Desktop(root);

    /// <summary>Decodes a PNG or JPEG at no more than <paramref name="side"/> pixels on its longer side.
    /// The header is read first, so a file that is no such picture, or that declares a size past the
    /// clipboard's own limits, never reaches the decoder: null then.</summary>
    public static Bitmap? DecodeLimited(string path, int side)
    {
        using var stream = File.OpenRead(path);
        Span<byte> start = stackalloc byte[24];
        var read = stream.ReadAtLeast(start, start.Length, throwOnEndOfStream: false);
        int width = 0, height = 0;
        var known = ImageHeader.KindOf(start[..read]) switch
        {
            ImageKind.Png => ImageHeader.TryReadPngSize(start[..read], out width, out height),
            ImageKind.Jpeg => Rewind(stream) && ImageHeader.TryReadJpegSize(stream, out width, out height),
            _ => false,
        };
        if (!known || width > ClipboardReader.MaxImageSide || height > ClipboardReader.MaxImageSide
            || (long)width * height > ClipboardReader.MaxImagePixels) return null;
        Rewind(stream);
        return width >= height
            ? Bitmap.DecodeToWidth(stream, Math.Min(width, side))
            : Bitmap.DecodeToHeight(stream, Math.Min(height, side));
    }

    static bool Rewind(Stream stream) { stream.Position = 0; return true; }

    sealed class Desktop(string? root) : IThumbnails
    {
        // Rows are rebuilt on every history change; a file unchanged since its last look is not decoded again.
        readonly ConcurrentDictionary<(string, DateTime, bool), Thumbnail> _seen = new();

        public Task<Thumbnail> GetAsync(string path, bool verified) => Task.Run(() =>
        {
            try
            {
                var key = (path, File.GetLastWriteTimeUtc(path), verified);
                if (_seen.TryGetValue(key, out var known)) return known;
                var cached = ThumbnailCache.Find(path, RowSize, root);
                var image = cached is not null ? DecodeLimited(cached, RowSize)
                    : verified ? DecodeLimited(path, RowSize) : null;
                return _seen[key] = new Thumbnail(image);
            }
            catch (Exception e) when (e is not OutOfMemoryException) { return new Thumbnail(null); }
        });
    }
}
