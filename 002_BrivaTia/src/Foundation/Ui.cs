using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivaTia.Foundation;

/// Styles and scrolling the settings windows share: panel bodies scroll, and
/// the symbol font is one name across every product.
public static class Ui
{
    /// The product font for every icon: Segoe Fluent Icons on Windows 11, the MDL2
    /// assets on older systems.
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// A style for icon text blocks: the icon font, centred vertically.
    /// The style is sealed, hence one per dispatcher thread.
    [ThreadStatic]
    static Style s_icon;
    /// <summary>
    /// ThreadStatic: each thread builds its own style the first time it asks and reuses it
    /// afterwards.
    /// </summary>
    public static Style IconStyle => s_icon ??= MakeIconStyle();

    static Style MakeIconStyle()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, IconFont));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        // Sealing makes the style read-only.
        style.Seal();
        return style;
    }

    /// The scrolling body the settings panels share: one scroll area around
    /// the whole content.
    public static ScrollViewer Scrolling(UIElement body) => new()
    {
        Content = body,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false
    };
}
