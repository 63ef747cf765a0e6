using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivaTia.Settings;

// Shared UI pieces: a switch-styled toggle, a selectable text block, a copy button,
// a hairline divider and empty states.
public static class Kit
{
    // A switch-styled check box that reports its new state when clicked.
    public static CheckBox Toggle(bool on, Action<bool> changed) { CheckBox box = new() { IsChecked = on }; box.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch"); box.Click += (_, _) => changed(box.IsChecked == true); return box; }

    /// <summary>
    /// A borderless read-only TextBox, so the text can be selected and copied but looks like plain
    /// text.
    /// </summary>
    public static TextBox Selectable(string text, bool mono = false, double size = 13) => new()
    {
        Text = text, IsReadOnly = true, BorderThickness = new(0), Background = Brushes.Transparent, Padding = new(0),
        TextWrapping = TextWrapping.Wrap, FontSize = size,
        FontFamily = mono ? new("Cascadia Mono, Consolas") : System.Windows.SystemFonts.MessageFontFamily,
    };

    // A copy button that flips its label to "Copied" briefly as feedback.
    public static Button CopyButton(Func<string> text)
    {
        Button button = new() { Content = Foundation.T.Get("common.copy"), MinWidth = 80 };
        button.Click += (_, _) =>
        {
            // Clipboard failures are swallowed, and the label still shows "Copied" even when the
            // copy failed.
            try { Clipboard.SetText(text()); } catch { }
            button.Content = Foundation.T.Get("common.copied");
            // Every click starts its own one-shot timer. Rapid clicks leave several timers
            // running, and the first to fire restores the label early.
            System.Windows.Threading.DispatcherTimer back = new() { Interval = TimeSpan.FromSeconds(1.5) };
            // Stopping inside Tick makes the timer fire once. The label is looked up again on
            // restore so it follows the current language.
            back.Tick += (_, _) => { back.Stop(); button.Content = Foundation.T.Get("common.copy"); };
            back.Start();
        };
        return button;
    }

    // A hairline divider.
    public static Border Divider()
    {
        Border line = new() { Height = 1 };
        line.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        return line;
    }

    // Empty state: an optional title, one centred line and an optional accent button.
    public static FrameworkElement Empty(string text, string title = null, (string label, Action click)? button = null)
    {
        StackPanel panel = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 360, Margin = new(24) };
        if (title != null) panel.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 0, 0, 6) });
        TextBlock line = new() { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        line.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        panel.Children.Add(line);
        // The button is added only when the tuple has a value; a null click action throws only
        // when pressed.
        if (button is (var label, var click)) { Button accent = new() { Content = label, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 14, 0, 0) }; accent.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle"); accent.Click += (_, _) => click(); panel.Children.Add(accent); }
        return panel;
    }
}
