using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BrivaTia.Foundation;

namespace BrivaTia.Platform;

// Freedesktop thumbnail cache (the layout Nautilus and Dolphin use): one PNG
// per md5(file uri) under thumbnails/<flavor>/, vouched for by Thumb::URI and
// Thumb::MTime text chunks (and Thumb::Size when present) -- there is no
// cache database to consult.
public static class ThumbnailCache
{
    public static string DefaultRoot =>
        Path.Combine(AppInfo.CacheHome, "thumbnails");

    public static IReadOnlyList<(string Flavor, int Size)> Flavors { get; } =
    [
        ("normal", 128), ("large", 256), ("x-large", 512), ("xx-large", 1024),
    ];

    /// <summary>
    /// Picks the first flavor at least as large. Above 1024, FirstOrDefault returns a default tuple
    /// with a null Flavor. For example 200 gives "large" and 2000 gives "xx-large".
    /// </summary>
    public static string FlavorFor(int size) =>
        Flavors.FirstOrDefault(f => f.Size >= size).Flavor ?? "xx-large";

    // Qt-style URIs leave ';' unescaped where others escape it, so the same
    // file can have two URIs; lookups try both.
    public static string FileUri(string path, bool qtStyle = false)
    {
        var uri = new StringBuilder("file://");
        // Escapes UTF-8 bytes rather than chars, with uppercase hex. For example "é" becomes
        // %C3%A9 and a space becomes %20.
        foreach (var b in Encoding.UTF8.GetBytes(path))
        {
            var c = (char)b;
            if (b < 128 && (char.IsAsciiLetterOrDigit(c) ||
                            "!$&'()*+,-./:=@_~".Contains(c) ||
                            (qtStyle && c == ';')))
            { uri.Append(c); continue; }
            uri.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return uri.ToString();
    }

    public static IReadOnlyList<string> UriCandidates(string path) =>
        new[] { FileUri(path), FileUri(path, qtStyle: true) }.Distinct().ToList();

    public static string NameFor(string uri)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(uri));
        // Cache file names are the lowercase hex md5 of the URI, so the case must match.
        return Convert.ToHexStringLower(hash) + ".png";
    }

    // Flavors that cover the request come first, nearest in size first; only a
    // thumbnail vouched for as current is returned.
    public static string? Find(string path, int size, string? root = null)
    {
        root ??= DefaultRoot;
        FileInfo file;
        try
        {
            file = new FileInfo(path);
            if (!file.Exists) { return null; }
        }
        catch (Exception e) when (e is IOException or System.UnauthorizedAccessException or ArgumentException)
        { return null; }
        // Thumb::MTime holds whole seconds, so the sub-second part of the write time is dropped
        // before comparing.
        long mtime = new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeSeconds();
        // For a request of 200 the order is large, x-large, xx-large, then normal: covering sizes
        // by distance first, then smaller ones.
        var ordered = Flavors.OrderBy(f => f.Size < size ? 1 : 0).ThenBy(f => Math.Abs(f.Size - size));
        foreach (var (flavor, _) in ordered)
        {
            foreach (var uri in UriCandidates(path))
            {
                var candidate = Path.Combine(root, flavor, NameFor(uri));
                if (IsCurrent(candidate, uri, mtime, file.Length)) { return candidate; }
            }
        }
        return null;
    }

    public static bool IsCurrent(string thumbnail, string uri, long mtime, long size)
    {
        try
        {
            var info = new FileInfo(thumbnail);
            // Thumbnails are a few KB; refuse the links and the multi-megabyte
            // files a writable cache directory could be made to point at.
            if (!info.Exists || info.LinkTarget is not null || info.Length > MaxThumbnailBytes)
            { return false; }
            using var stream = File.OpenRead(thumbnail);
            var texts = ReadTexts(stream);
            if (texts is null) { return false; }
            // The recorded URI must equal the exact candidate whose hash named the file.
            if (!texts.TryGetValue("Thumb::URI", out var u) || u != uri) { return false; }
            if (!texts.TryGetValue("Thumb::MTime", out var t) ||
                !TryWholeSeconds(t, out var recorded) || recorded != mtime)
            { return false; }
            // A missing Thumb::Size passes. One that is present but unparsable or different fails.
            return !(texts.TryGetValue("Thumb::Size", out var s) &&
                     (!long.TryParse(s, out var recordedSize) || recordedSize != size));
        }
        catch (Exception e) when (e is IOException or System.UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Accepts "123" and "123.9", both as 123. NumberStyles.None rejects signs and whitespace.
    /// </summary>
    static bool TryWholeSeconds(string text, out long seconds)
    {
        if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out seconds))
        { return true; }
        if (decimal.TryParse(text, NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var whole))
        {
            if (decimal.Truncate(whole) > long.MaxValue) { return false; }
            seconds = (long)decimal.Truncate(whole); return true;
        }
        return false;
    }

    // Just enough PNG parsing for the Thumb:: text chunks: a bounded walk over
    // the chunk headers finds them without ever decoding the image pixels. The
    // walk ends at IEND or an 8 MB byte cap: a cache directory an attacker
    // could make writable must not be able to stall a reader on one chunk that
    // declares a multi-GB length, or on chunks that are all padding.
    public const int MaxThumbnailBytes = 8 * 1024 * 1024;

    public static Dictionary<string, string>? ReadTexts(Stream png)
    {
        Span<byte> header = stackalloc byte[24];
        try { png.ReadExactly(header); }
        catch (EndOfStreamException) { return null; }
        // The 24 bytes are the 8-byte signature, the IHDR length and type, then width and height.
        // No flavor exceeds 1024, so larger images are refused.
        if (!ImageHeader.TryReadPngSize(header, out var width, out var height) ||
            width > 1024 || height > 1024)
        { return null; }
        // Rest of the fixed-size IHDR data, then its CRC.
        if (!Skip(png, 5 + 4)) { return null; }
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        // 33 counts the signature (8) and the whole IHDR chunk (4 length + 4 type + 13 data + 4
        // CRC).
        var scanned = 33L;
        Span<byte> chunkHeader = stackalloc byte[8];
        while (scanned < MaxThumbnailBytes)
        {
            try { png.ReadExactly(chunkHeader); }
            catch (EndOfStreamException) { break; }
            var length = BinaryPrimitives.ReadUInt32BigEndian(chunkHeader);
            // Each chunk is counted in full before it is read: 12 bytes of length, type and CRC
            // plus its data. A long sum keeps a declared uint length from overflowing.
            scanned += 12L + length;
            var type = Encoding.ASCII.GetString(chunkHeader[4..]);
            if (length > MaxThumbnailBytes || scanned > MaxThumbnailBytes || type == "IEND") { break; }
            // Text chunks over MaxTextBytes are skipped without being read.
            if ((type is "tEXt" or "zTXt" or "iTXt") && length <= MaxTextBytes)
            {
                // length is at most MaxTextBytes here, so the int cast cannot overflow.
                var data = new byte[(int)length];
                try { png.ReadExactly(data); } catch (EndOfStreamException) { break; }
                var pair = ParseText(type, data);
                // TryAdd keeps the first chunk for a key and ignores later duplicates.
                if (pair is { } p) { texts.TryAdd(p.Key, p.Value); }
                if (!Skip(png, 4)) { break; }  // crc
            }
            else if (!Skip(png, length + 4))
            { break; }
        }
        return texts;
    }

    // tEXt: latin1 key, NUL, latin1 text. zTXt: latin1 key, NUL, method byte,
    // deflate text. iTXt: key, NUL, flag, method, lang NUL, translated NUL, text.
    static (string Key, string Value)? ParseText(string type, byte[] data)
    {
        var key = Array.IndexOf(data, (byte)0);
        // Drops a chunk with no NUL separator or with an empty key.
        if (key <= 0) { return null; }
        var name = Encoding.Latin1.GetString(data, 0, key);
        var rest = data.AsSpan(key + 1);
        if (type == "tEXt") { return (name, Encoding.Latin1.GetString(rest)); }
        if (type == "zTXt")
        {
            // The method byte must be 0 (deflate) and at least one compressed byte must follow.
            return rest.Length > 1 && rest[0] == 0
                && Inflate(rest[1..]) is { } zText
                ? (name, Encoding.Latin1.GetString(zText))
                : null;
        }
        if (rest.Length < 2) { return null; }
        // Flag 1 marks compressed text; [2..] skips the flag and the method byte.
        var compressed = rest[0] == 1;
        rest = rest[2..];
        var sep = rest.IndexOf((byte)0);
        if (sep < 0) { return null; }
        rest = rest[(sep + 1)..];
        sep = rest.IndexOf((byte)0);
        if (sep < 0) { return null; }
        rest = rest[(sep + 1)..];
        var text = compressed ? Inflate(rest) : rest.ToArray();
        return text is null ? null : (name, Encoding.UTF8.GetString(text));
    }

    // Capped output too: each iTXt/zTXt chunk inflates separately, so an
    // uncapped loop could expand megabytes per chunk before the byte cap.
    static byte[]? Inflate(ReadOnlySpan<byte> compressed)
    {
        try
        {
            using var src = new MemoryStream(compressed.ToArray());
            using var zlib = new ZLibStream(src, CompressionMode.Decompress);
            // The buffer holds one byte past the cap. Filling it means the text is too long, and
            // null is returned.
            var output = new byte[MaxTextBytes + 1];
            int total = 0, read;
            while (total < output.Length &&
                   (read = zlib.Read(output, total, output.Length - total)) > 0)
            { total += read; }
            return total <= MaxTextBytes ? output[..total] : null;
        }
        catch (InvalidDataException) { return null; }
    }

    const int MaxTextBytes = 64 * 1024;

    static bool Skip(Stream stream, long count)
    {
        if (stream.CanSeek)
        {
            // Seeking past the end would succeed silently. This check makes a truncated file fail
            // here just as on the read path.
            if (stream.Position + count > stream.Length) { return false; }
            stream.Seek(count, SeekOrigin.Current);
            return true;
        }
        var buffer = new byte[4096];
        while (count > 0)
        {
            // Math.Min keeps each read within the 4096-byte buffer, so the int cast holds.
            int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
            if (read == 0) { return false; }
            count -= read;
        }
        return true;
    }
}
