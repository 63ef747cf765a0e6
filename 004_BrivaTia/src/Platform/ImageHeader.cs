using System.Buffers.Binary;

namespace BrivaTia.Platform;

/// <summary>What picture a stream starts with, and how wide and tall it says it is, by reading nothing
/// but bytes that have not been decoded: these are the tests that keep a platform's decoder from being
/// the first thing to look at a peer's file.</summary>
public static class ImageHeader
{
    /// <summary>How many bytes a JPEG's size is looked for in. Progressive JPEGs, the EXIF segments a
    /// camera fills a file with, and embedded thumbnails can put the start-of-frame segment well past
    /// the first few reads. This is the ceiling of the bytes a peer's file can make that search cost.</summary>
    public const int JpegScanLimit = 1024 * 1024;

    /// <summary>
    /// The eight bytes every PNG file opens with; they are compared whole, never in part.
    /// </summary>
    private static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>What the first bytes of a picture say it is: a spelling the peer wrote means nothing.</summary>
    public static ImageKind KindOf(ReadOnlySpan<byte> start)
    {
        // A PNG needs all eight signature bytes. A JPEG needs only its start-of-image marker and
        // the first byte of the next marker, so a two-byte buffer is always Unknown.
        if (start.Length >= 8 && start[..8].SequenceEqual(PngSignature))
        {
            return ImageKind.Png;
        }
        if (start.Length >= 3 && start[0] == 0xFF && start[1] == 0xD8 && start[2] == 0xFF)
        {
            return ImageKind.Jpeg;
        }
        return ImageKind.Unknown;
    }

    /// <summary>The size a PNG's <c>IHDR</c> declares. The signature, the chunk's length and its name ride in
    /// the first sixteen bytes and the size in the eight after them, so a picture that does not carry them
    /// is not read as a PNG at all.</summary>
    public static bool TryReadPngSize(ReadOnlySpan<byte> data, out int width, out int height)
    {
        width = height = 0;
        if (data.Length < 24 || KindOf(data) is not ImageKind.Png)
        {
            return false;
        }
        // In PNG the first chunk must be IHDR, and its data is always 13 bytes long; any other
        // length or name ends the read.
        if (BinaryPrimitives.ReadUInt32BigEndian(data[8..]) is not 13 || !data[12..16].SequenceEqual("IHDR"u8))
        {
            return false;
        }
        uint w = BinaryPrimitives.ReadUInt32BigEndian(data[16..]);
        uint h = BinaryPrimitives.ReadUInt32BigEndian(data[20..]);
        // A value above int.MaxValue would turn negative when cast, and a zero side describes no
        // picture, so both are refused.
        if (w is 0 or > int.MaxValue || h is 0 or > int.MaxValue)
        {
            return false;
        }
        (width, height) = ((int)w, (int)h);
        return true;
    }

    /// <summary>The size a JPEG's start-of-frame segment declares, read as far as the scan goes and no
    /// further: the file is not decoded, no segment that can be skipped has its data read, and the stream
    /// is left undrained for the caller to take or drop whole.</summary>
    public static bool TryReadJpegSize(Stream stream, out int width, out int height)
    {
        width = height = 0;
        Span<byte> two = stackalloc byte[2];
        if (!ReadExactly(stream, two) || two[0] != 0xFF || two[1] != 0xD8)
        {
            return false;
        }
        // The two start-of-image bytes already read count toward the scan limit.
        var read = 2L;
        // The limit is checked once per segment, before that segment's marker is read.
        while (read < JpegScanLimit)
        {
            int b = stream.ReadByte();
            read++;
            // A segment starts with a marker, and what comes next may be padding in front of it.
            if (b != 0xFF)
            {
                return false;
            }
            int marker;
            do
            {
                marker = stream.ReadByte();
                read++;
            } while (marker == 0xFF);
            // ReadByte returns -1 at the end of the stream, which here falls in the middle of a
            // marker run.
            if (marker < 0)
            {
                return false;
            }
            // A standalone marker is the whole of it; nothing follows one until the next marker.
            if (marker is >= 0xD0 and <= 0xD7 or 0x01)
            {
                continue;
            }
            if (marker is 0xD9 or 0xDA) // End of image, or the scan's own data with no frame before it.
            {
                return false;
            }
            if (!ReadExactly(stream, two))
            {
                return false;
            }
            // The length counts its own two bytes, so a segment of length 2 carries no data and
            // anything under 2 is malformed.
            int length = BinaryPrimitives.ReadUInt16BigEndian(two);
            read += 2;
            if (length < 2)
            {
                return false;
            }
            // A start-of-frame segment, but not the other segments that share its marker range: Huffman
            // tables and the like are not where a picture's size lives.
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
            {
                Span<byte> frame = stackalloc byte[5];
                // The precision byte and the two 16-bit sizes take five bytes, and the length
                // field adds two more, so the length must be at least 7.
                if (length < 7 || !ReadExactly(stream, frame))
                {
                    return false;
                }
                // After the precision byte come the height and then the width, both big-endian:
                // frame bytes 08 01 E0 02 80 give height 480 and width 640.
                height = BinaryPrimitives.ReadUInt16BigEndian(frame[1..]);
                width = BinaryPrimitives.ReadUInt16BigEndian(frame[3..]);
                return width > 0 && height > 0;
            }
            if (!Skip(stream, length - 2))
            {
                return false;
            }
            read += length - 2;
        }
        return false;
    }

    private static bool ReadExactly(Stream stream, Span<byte> buffer)
    {
        try
        {
            stream.ReadExactly(buffer);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    private static bool Skip(Stream stream, int count)
    {
        // A seekable stream is skipped without reading a byte of the segment.
        if (stream.CanSeek)
        {
            if (stream.Position + count > stream.Length)
            {
                return false; // A length that runs past the end of the file is not a file that can be read on to.
            }
            stream.Seek(count, SeekOrigin.Current);
            return true;
        }
        // An unseekable stream is read into a small buffer and the bytes dropped; a zero-byte read
        // means the stream ended before the segment did.
        Span<byte> sink = stackalloc byte[512];
        while (count > 0)
        {
            int n = stream.Read(sink[..Math.Min(sink.Length, count)]);
            if (n is 0)
            {
                return false;
            }
            count -= n;
        }
        return true;
    }
}
