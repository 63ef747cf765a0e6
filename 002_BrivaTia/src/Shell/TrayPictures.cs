using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BrivaTia.Foundation;

namespace BrivaTia.Shell;

// Draws the tray icon for each tray state on top of the application icon.
public static class TrayPictures
{
    /// One cycle of the progress icon: a piece sweeps the diagonal, one
    /// frame every 90ms.
    public const int PassFrames = 12;
    /// <summary>
    /// A full pass takes 12 x 90ms, about 1.08s.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(90);

    /// <summary>
    /// Takes the taskbar theme and the system small-icon width, so callers only pick the state.
    /// </summary>
    public static Icon Make(TrayState state, bool attention, int? frame = null)
        => Make(state, attention, frame, AppIcons.IsTaskbarDark, SystemInformation.SmallIconSize.Width);

    /// Pixel-level rendering. Frames 0 through PassFrames-1 place the
    /// piece along the diagonal; anything else draws the still mark.
    public static Icon Make(TrayState state, bool attention, int? frame, bool dark, int size)
    {
        return AppIcons.IconFromPixels(Pixels(state, attention, frame, dark, size), size);
    }

    /// <summary>
    /// Returns top-down 32bpp ARGB rows, size x size x 4 bytes with no stride padding.
    /// </summary>
    internal static byte[] Pixels(TrayState state, bool attention, int? frame, bool dark, int size)
    {
        var pixels = AppIcons.Pixels(dark, size);
        using var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // The application icon is the base; every mark is drawn over it.
        CopyInto(bitmap, pixels);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // SourceOver blends the marks with the base instead of replacing its pixels.
        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

        float s = size;
        // The diagonal runs from lower-left (0.33, 0.67) to upper-right (0.67, 0.33) of the icon.
        var from = new PointF(s * 0.33f, s * 0.67f);
        var to = new PointF(s * 0.67f, s * 0.33f);

        switch (state)
        {
            case TrayState.Sending:
            case TrayState.Receiving:
                // The piece sweeps down the diagonal while sending and back
                // up while receiving, so the direction tells which way the
                // transfer goes.
                float? along = frame is { } f && f >= 0 && f < PassFrames
                    ? f / (float)(PassFrames - 1)
                    : null;
                // A null frame or one outside 0..PassFrames-1 draws no piece, leaving the plain
                // icon.
                if (along is { } a)
                {
                    // Mirrors the position: frame 0 is the lower-left end when sending and the
                    // upper-right end when receiving.
                    if (state == TrayState.Receiving) a = 1f - a;
                    Piece(g, from, to, a, s);
                }
                break;

            case TrayState.Waiting:
                // Fades only the base; the square drawn after is added at full opacity.
                Fade(bitmap, 0.5f);
                using (var pen = new Pen(Color.FromArgb(235, 255, 255, 255), Math.Max(1, s / 16)))
                    g.DrawRectangle(pen, s * 0.56f, s * 0.20f, s * 0.24f, s * 0.24f);
                break;
        }

        // Attention wears a colored dot in the corner, not a tinted icon.
        if (attention)
        {
            // At 16px this gives 5.76px; the floor of 4 applies only below about 11px.
            float r = Math.Max(4, s * 0.36f);   // large enough to survive 16px downscaling
            using var halo = new SolidBrush(dark ? Color.FromArgb(255, 32, 32, 32) : Color.White);
            // The halo is 1px wider on each side so the dot stays distinct on either taskbar
            // theme.
            g.FillEllipse(halo, -1, -1, r + 2, r + 2);
            using var dot = new SolidBrush(Color.FromArgb(255, 196, 43, 28));
            g.FillEllipse(dot, 0, 0, r, r);
        }
        // The bitmap is disposed after this, so the pixels are copied out into a fresh array
        // first.
        return CopyOut(bitmap);
    }

    // The busy piece: a short bright capsule riding the diagonal, drawn as
    // a soft glow under a white core.
    private static void Piece(Graphics g, PointF from, PointF to, float along, float s)
    {
        const float span = 0.14f;
        // The capsule covers along plus or minus 0.14, clipped at both ends, so it shortens at the
        // ends. At 0.5 it spans 0.36 to 0.64.
        float a0 = Math.Clamp(along - span, 0f, 1f);
        float a1 = Math.Clamp(along + span, 0f, 1f);
        PointF p0 = new(from.X + ((to.X - from.X) * a0), from.Y + ((to.Y - from.Y) * a0));
        PointF p1 = new(from.X + ((to.X - from.X) * a1), from.Y + ((to.Y - from.Y) * a1));
        using var glow = new Pen(Color.FromArgb(120, 255, 255, 255), Math.Max(2, s / 7))
        { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        using var core = new Pen(Color.White, Math.Max(1.5f, s / 11))
        { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // Glow first so the narrower white core lands on top.
        g.DrawLine(glow, p0, p1);
        g.DrawLine(core, p0, p1);
    }

    private static void Fade(Bitmap bitmap, float alpha)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite,
                                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Scales the alpha byte of every pixel.
            var bytes = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            // Starting at 3 and stepping 4 touches only the alpha byte of each BGRA pixel. Padding
            // bytes in the stride are scaled too.
            for (var i = 3; i < bytes.Length; i += 4)
                bytes[i] = (byte)(bytes[i] * alpha);
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
        }
        finally
        {
            // Unlocked even when the copy throws, so the bitmap stays usable and can be disposed.
            bitmap.UnlockBits(data);
        }
    }

    private static void CopyInto(Bitmap bitmap, byte[] pixels)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < bitmap.Height; y++)
                Marshal.Copy(pixels, y * bitmap.Width * 4, data.Scan0 + (y * data.Stride), bitmap.Width * 4);
        }
        finally { bitmap.UnlockBits(data); }
    }

    private static byte[] CopyOut(Bitmap bitmap)
    {
        var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Packed to exactly width x 4 bytes per row, dropping any stride padding.
            var pixels = new byte[bitmap.Width * bitmap.Height * 4];
            for (var y = 0; y < bitmap.Height; y++)
                Marshal.Copy(data.Scan0 + (y * data.Stride), pixels, y * bitmap.Width * 4, bitmap.Width * 4);
            return pixels;
        }
        finally { bitmap.UnlockBits(data); }
    }
}
