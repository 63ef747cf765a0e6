using System.Windows.Media;

namespace BrivaTia.Foundation;

/// <summary>The app's accent, amber, for progress, badges and the selected device.</summary>
public static class Palette
{
    public static readonly Brush Amber = Frozen(0xFF, 0xE8, 0x9A, 0x1E);
    /// <summary>Amber dark enough to read as text on light and dark backgrounds.</summary>
    public static readonly Brush AmberText = Frozen(0xFF, 0xB8, 0x6E, 0x00);
    /// <summary>Amber at low opacity, a background tint.</summary>
    public static readonly Brush AmberTint = Frozen(0x33, 0xE8, 0x9A, 0x1E);

    private static Brush Frozen(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}
