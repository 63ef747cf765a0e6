/*
 * Shows the app's about information in a window that exists at most once at a time. ShowSingle
 * builds the window on first use, keeps it in a static field and hands it to Ui.Present, and
 * closing the window clears that field so the next call starts fresh. AboutView holds the content
 * itself: a centred logo, the name, the version with its build, a tagline, five feature rows and
 * two closing lines. Its compact flag only makes the top margin, logo and title smaller.
 */
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace BrivaTia.Views;

/// <summary>One of the windows: a title bar, one page, one that a second opening of it raises.</summary>
public sealed class AboutWindow : Window {
    /// <summary>
    /// Null until ShowSingle first runs and again once the window closes; while set, a second
    /// ShowSingle reuses this window rather than opening another.
    /// </summary>
    static AboutWindow? s_shared;

    public static AboutWindow? Shared => s_shared;

    public static void ShowSingle() {
        s_shared ??= new AboutWindow();
        Ui.Present(s_shared);
    }

    AboutWindow() {
        Ui.Prepare(this);
        Title = Strings.Get("menu.about");
        // The width stays fixed at 440 while the height follows the content, so a longer
        // translation makes the window taller, not wider.
        SizeToContent = SizeToContent.Height;
        Width = 440;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new AboutView(false);
        // Clearing the field on Closed makes the next ShowSingle build a new window instead of
        // handing back the one that was just closed.
        Closed += (_, _) => s_shared = null;
    }
}

/// <summary>The app's name, its version, what it does and who made it.</summary>
public sealed class AboutView : StackPanel {
    public AboutView(bool compact) {
        // Compact changes only the top margin, 20 against 28; the sides stay at 32 and the bottom
        // at 24 either way.
        Margin = new Thickness(32, compact ? 20 : 28, 32, 24);

        var brand = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        var logo = Ui.Logo(compact ? 96 : 112);
        logo.HorizontalAlignment = HorizontalAlignment.Center;
        brand.Children.Add(logo);
        brand.Children.Add(new TextBlock {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            Text = "BrivaTia",
            FontSize = compact ? 24 : 28, FontWeight = FontWeight.Bold
        });
        var version = Ui.Secondary(Strings.Format("about.version",
            AppInfo.Version + " (" + AppInfo.Build + ")"), 0, 2);
        version.HorizontalAlignment = HorizontalAlignment.Center;
        version.FontSize = 13;
        brand.Children.Add(version);
        var tagline = Ui.Secondary(Strings.Get("about.tagline"), 0, 14);
        tagline.TextAlignment = TextAlignment.Center;
        tagline.FontSize = 13;
        tagline.MaxWidth = 340;
        brand.Children.Add(tagline);
        Children.Add(brand);

        var features = new StackPanel { Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 360 };
        // Each pair is an icon glyph and a Strings key, shown in array order; a new feature needs
        // a pair here and a matching key.
        foreach (var (icon, key) in new[] {
            ("\uF42F", "about.feature.1"), ("\uF18E", "about.feature.2"), ("\uF6BF", "about.feature.3"),
            ("\uF299", "about.feature.4"), ("\uF47A", "about.feature.5") }) {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3) };
            var mark = Ui.Icon(icon, 14, "BeamTextBrush");
            // A fixed width on the icon lines up the text of every row, whatever the glyph's own
            // width.
            mark.Width = 26;
            row.Children.Add(mark);
            row.Children.Add(new TextBlock { Text = Strings.Get(key), TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 320 });
            features.Children.Add(row);
        }
        Children.Add(features);

        var made = Ui.Secondary(AppInfo.Copyright, 0, 18);
        made.HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(made);
        var tail = Ui.Secondary(Strings.Get("about.madeIn"), 0, 2);
        tail.HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(tail);
    }
}
