using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BrivaTia.Foundation;

namespace BrivaTia.Settings;

/// <summary>
/// The About content: logo, version, features, actions and website links.
/// </summary>
public sealed class AboutView : StackPanel
{
    public AboutView(bool compact)
    {
        // Sides stay at 32 in both modes; compact shrinks only the top (26 to 20) and bottom (22
        // to 16).
        Margin = new(32, compact ? 20 : 26, 32, compact ? 16 : 22);
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        Children.Add(new Image { Source = AppIcons.Logo, Width = 96, Height = 96 });
        Children.Add(Text("BrivaTia", compact ? 24 : 28, FontWeights.Bold, margin: 8));
        // The small top margin keeps the version line tight under the name, and the 0.7 opacity
        // marks it as secondary text.
        Children.Add(Text(T.Format("about.version", AppInfo.Version), 13, FontWeights.Normal, 0.7, 2));
        // Only the tagline wraps; the other Text lines stay on one line and are cut off if wider
        // than 360.
        Children.Add(Text(T.Get("about.tagline"), 13, FontWeights.Normal, 0.7, 14, wrap: true));

        // Feature bullets, centered as a block of left-aligned rows.
        var features = new StackPanel
        {
            Margin = new(0, 18, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        };
        foreach (var (glyph, key) in new (string, string)[]
        {
            ("\uE8B7", "about.feature.1"),
            ("\uE8AB", "about.feature.2"),
            ("\uE8D7", "about.feature.3"),
            ("\uE73E", "about.feature.4"),
            ("\uE8E1", "about.feature.5"),
        })
        {
            // The row shares the 360 cap with the text lines, so with the 26-wide icon the label
            // gets about 334 before it wraps.
            var row = new DockPanel { Margin = new(0, 3, 0, 3), MaxWidth = 360 };
            // Icon-font glyph for each feature, amber.
            var icon = new TextBlock
            {
                Text = glyph, FontFamily = Ui.IconFont,
                Foreground = Palette.AmberText, Width = 26,
                VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new(0, 2, 0, 0),
            };
            DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
            // The icon is added first because a DockPanel stretches its last child, so the label
            // must come after it to fill the remaining width.
            row.Children.Add(icon);
            row.Children.Add(new TextBlock
            {
                Text = T.Get(key), TextWrapping = System.Windows.TextWrapping.Wrap,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            features.Children.Add(row);
        }
        Children.Add(features);

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new(0, 20, 0, 0),
        };
        var welcome = new Button { Content = T.Get("About_WelcomeGuide") };
        welcome.Click += (_, _) => WelcomeWindow.ShowSingle();
        actions.Children.Add(welcome);
        // Only the full, non-compact view offers a Settings button.
        if (!compact)
        {
            var settings = new Button { Content = T.Get("About_Settings"), Margin = new(8, 0, 0, 0) };
            settings.Click += (_, _) => SettingsWindow.ShowSingle();
            actions.Children.Add(settings);
        }
        Children.Add(actions);

        // The culture is read once, so every link targets the same language, and a later
        // UI-culture change does not update these URLs.
        var cul = System.Globalization.CultureInfo.CurrentUICulture;
        var links = new System.Windows.Controls.WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new(0, 14, 0, 0),
        };
        // Only the first link has no left offset; the other three get 18 so the WrapPanel spaces
        // them apart, and a wrapped link keeps that indent.
        links.Children.Add(Link("product-site.example", Website.Url(Website.Page.Home, cul)));
        links.Children.Add(Link(T.Get("about.whatsNew"), Website.Url(Website.Page.WhatsNew, cul), 18));
        links.Children.Add(Link(T.Get("about.help"), Website.Url(Website.Page.Help, cul), 18));
        links.Children.Add(Link(T.Get("about.support"), Website.Url(Website.Page.Support, cul), 18));
        Children.Add(links);

        Children.Add(Text(AppInfo.Copyright, 11, FontWeights.Normal, 0.5, 18));
        Children.Add(Text(T.Get("about.madeIn"), 11, FontWeights.Normal, 0.5, 2));
        var privacy = Link(T.Get("about.privacy"), Website.Url(Website.Page.Privacy, cul));
        privacy.FontSize = 11;
        privacy.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        privacy.Margin = new(0, 2, 0, 0);
        Children.Add(privacy);
    }

    /// <summary>
    /// A hyperlink in the accent color that opens the website page and
    /// underlines on hover.
    /// </summary>
    internal static TextBlock Link(string title, string url, double left = 0)
    {
        // The Uri constructor throws for an invalid or relative string. Clearing the decorations
        // removes the default underline, which the hover handlers restore.
        var link = new Hyperlink(new Run(title)) { NavigateUri = new(url), TextDecorations = null };
        link.ToolTip = url;
        // A resource reference, unlike a fixed brush, follows theme changes while the link is
        // shown.
        link.SetResourceReference(TextElement.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        link.RequestNavigate += (_, e) => Website.Open(e.Uri.AbsoluteUri);
        link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (_, _) => link.TextDecorations = null;
        // A Hyperlink is inline content and needs a TextBlock host; the left offset becomes the
        // host's left margin.
        return new TextBlock(link) { FontSize = 13, Margin = new(left, 0, 0, 0) };
    }

    /// <summary>
    /// Every line is centered and capped at 360, and margin here sets only the top gap above the
    /// line.
    /// </summary>
    private static TextBlock Text(
        string text, double size, System.Windows.FontWeight weight, double opacity = 1,
        double margin = 0, bool wrap = false) => new()
        {
            Text = text, FontSize = size, FontWeight = weight, Opacity = opacity,
            Margin = new(0, margin, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            TextAlignment = System.Windows.TextAlignment.Center,
            TextWrapping = wrap
                ? System.Windows.TextWrapping.Wrap
                : System.Windows.TextWrapping.NoWrap,
            MaxWidth = 360,
        };

}
