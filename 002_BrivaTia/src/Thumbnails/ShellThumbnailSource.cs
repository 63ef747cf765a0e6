/*
 * Asks the Windows shell for a thumbnail of a local path and turns the returned GDI bitmap into a
 * frozen WPF BitmapSource. Get creates an IShellItemImageFactory for the path and requests a
 * thumbnail-only image. It frees the bitmap handle and releases the COM object in a finally block.
 * ToBitmap copies the pixels out as 32-bit top-down rows and picks an opaque or alpha pixel format
 * from them.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrivaTia.Thumbnails;

/// <summary>The Windows shell's thumbnail provider, so images, videos, and PDFs show the same
/// thumbnails Explorer shows without decoding them here. A bitmap whose alpha bytes are all zero
/// is taken as opaque; any other keeps its alpha channel.</summary>
public sealed class ShellThumbnailSource : IThumbnailSource
{
    public static readonly ShellThumbnailSource Shared = new();

    const int SIIGBF_BIGGERSIZEOK = 0x1, SIIGBF_THUMBNAILONLY = 0x8;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHCreateItemFromParsingName(string path, nint bindContext, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint handle);
    [DllImport("gdi32.dll")] static extern int GetObject(nint handle, int size, out NativeBitmap bitmap);
    [DllImport("gdi32.dll")] static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, [Out] byte[] bits,
        ref BitmapInfoHeader info, uint usage);
    [DllImport("user32.dll")] static extern nint GetDC(nint window);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint window, nint dc);

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(NativeSize size, int flags, out nint bitmap);
    }

    [StructLayout(LayoutKind.Sequential)] struct NativeSize { public int Width, Height; }

    [StructLayout(LayoutKind.Sequential)] struct NativeBitmap
    {
        public int Type, Width, Height, WidthBytes;
        public ushort Planes, BitsPixel;
        public nint Bits;
    }

    [StructLayout(LayoutKind.Sequential)] struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public ushort Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    public BitmapSource? Get(string path, int size)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        // A failing HRESULT or a null factory means the shell cannot bind to the path. Returning
        // null lets the caller keep its icon.
        if (SHCreateItemFromParsingName(path, 0, ref iid, out var factory) < 0 || factory is null) return null;
        var hbitmap = nint.Zero;
        try
        {
            // Thumbnail-only: never icon fallbacks here — the caller decides icon-vs-placeholder.
            return factory.GetImage(new NativeSize { Width = size, Height = size },
                SIIGBF_BIGGERSIZEOK | SIIGBF_THUMBNAILONLY, out hbitmap) >= 0 && hbitmap != 0
                ? ToBitmap(hbitmap, size) : null;
        }
        catch (COMException) { return null; }
        finally
        {
            // The handle can be set even when conversion returns null, so it is freed here rather
            // than in ToBitmap.
            if (hbitmap != 0) DeleteObject(hbitmap);
            Marshal.ReleaseComObject(factory);
        }
    }

    static BitmapSource? ToBitmap(nint hbitmap, int size)
    {
        if (GetObject(hbitmap, Marshal.SizeOf<NativeBitmap>(), out var native) == 0) return null;
        // A negative height marks a top-down bitmap, so its absolute value is the row count.
        int width = native.Width, height = Math.Abs(native.Height);
        // Anything over four times the requested size is refused, e.g. above 320 pixels on a side
        // for size 80. This bounds the pixel buffer.
        if (width <= 0 || height <= 0 || width > 4 * size || height > 4 * size) return null;
        var header = new BitmapInfoHeader
        {
            Size = Marshal.SizeOf<BitmapInfoHeader>(),
            Width = width, Height = -height, Planes = 1, BitCount = 32,
        };
        // Each pixel takes four bytes, so 80 by 60 pixels needs 19,200 bytes.
        var pixels = new byte[width * height * 4];
        var dc = GetDC(0);
        try
        {
            // A return of zero counts as failure. The screen DC is released either way.
            if (GetDIBits(dc, hbitmap, 0, (uint)height, pixels, ref header, 0) == 0) return null;
        }
        finally { ReleaseDC(0, dc); }
        // All alpha bytes zero means the bitmap carries no alpha; treat it as opaque.
        bool alpha = false;
        // Byte 3 of each BGRA pixel is alpha, and the scan stops at the first nonzero one.
        for (int offset = 3; offset < pixels.Length && !alpha; offset += 4) alpha = pixels[offset] != 0;
        var bitmap = BitmapSource.Create(width, height, 96, 96, alpha ? PixelFormats.Pbgra32 : PixelFormats.Bgr32,
            null, pixels, width * 4);
        // Once frozen, the bitmap can be handed from the provider's thread to the UI thread.
        bitmap.Freeze();
        return bitmap;
    }
}
