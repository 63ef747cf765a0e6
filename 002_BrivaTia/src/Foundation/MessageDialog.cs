using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivaTia.Foundation;

/// <summary>
/// The app's message box, in the app's theme: an icon, a heading, the text and the buttons.
/// Closing it without a button gives the default result.
/// </summary>
public static class MessageDialog
{
    /// <summary>Replaces the dialog in tests: (title, text, buttons) → result.</summary>
    internal static Func<string, string, (string, MessageBoxResult)[], MessageBoxResult>? ForTests { get; set; }

    public static MessageBoxResult Show(string text, string title, MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
        => Show(null, text, title, buttons, icon, defaultResult);

    public static MessageBoxResult Show(Window? owner, string text, string title, MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        (string, MessageBoxResult) B(string key, MessageBoxResult r) => (T.Get(key), r);
        (string, MessageBoxResult)[] choices = buttons switch
        {
            MessageBoxButton.OKCancel => [B("common.ok", MessageBoxResult.OK), B("common.cancel", MessageBoxResult.Cancel)],
            MessageBoxButton.YesNo => [B("common.yes", MessageBoxResult.Yes), B("common.no", MessageBoxResult.No)],
            MessageBoxButton.YesNoCancel => [B("common.yes", MessageBoxResult.Yes), B("common.no", MessageBoxResult.No), B("common.cancel", MessageBoxResult.Cancel)],
            _ => [B("common.ok", MessageBoxResult.OK)],
        };
        // Without a stated default, closing means the gentlest answer: Cancel, No, or OK.
        if (defaultResult == MessageBoxResult.None)
            defaultResult = choices.Any(c => c.Item2 == MessageBoxResult.Cancel) ? MessageBoxResult.Cancel : choices[^1].Item2;
        return Ask(owner, title, text, icon, defaultResult, choices);
    }

    /// <summary>Asks with buttons of its own words; the first is the accented one.</summary>
    public static MessageBoxResult Ask(Window? owner, string title, string text, MessageBoxImage icon,
        MessageBoxResult defaultResult, params (string Text, MessageBoxResult Result)[] buttons)
    {
        if (ForTests is { } test) return test(title, text, buttons);
        var result = defaultResult;
        var window = new Window
        {
            Title = "BrivaTia",
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner is null,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        window.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        if (WindowClosing.Owner(owner!) is { } host)
            (window.Owner, window.WindowStartupLocation) = (host, WindowStartupLocation.CenterOwner);

        var body = new DockPanel { Margin = new Thickness(24, 22, 24, 20), MaxWidth = 480, MinWidth = 320 };
        if (Glyph(icon) is { } glyph)
        {
            var mark = new TextBlock { Text = glyph.Text, Style = Ui.IconStyle, FontSize = 28,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 16, 0) };
            mark.SetResourceReference(TextBlock.ForegroundProperty, glyph.Brush);
            DockPanel.SetDock(mark, Dock.Left);
            body.Children.Add(mark);
        }
        var words = new StackPanel();
        if (!string.IsNullOrEmpty(title) && title != "BrivaTia")
            words.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
        words.Children.Add(new TextBox { Text = text, IsReadOnly = true, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(0) });
        body.Children.Add(words);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        for (var i = 0; i < buttons.Length; i++)
        {
            var (caption, answer) = buttons[i];
            var button = new Button { Content = caption, MinWidth = 96, Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0),
                IsDefault = i == 0, IsCancel = answer == defaultResult };
            if (i == 0 && buttons.Length > 1) button.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
            button.Click += (_, _) => { result = answer; window.CloseSafely(); };
            row.Children.Add(AutomationIds.Id(button, "Dialog.Button." + i));
        }
        var bar = new Border { Child = row, Padding = new Thickness(24, 16, 24, 16),
            Background = new SolidColorBrush(Color.FromArgb(0x12, 0x80, 0x80, 0x80)) };
        DockPanel.SetDock(bar, Dock.Bottom);
        window.Content = new DockPanel { Children = { bar, body } };
        window.ShowDialog();
        return result;
    }

    private static (string Text, string Brush)? Glyph(MessageBoxImage icon) => icon switch
    {
        MessageBoxImage.Warning => ("\uE7BA", "SystemFillColorCautionBrush"),
        MessageBoxImage.Error => ("\uEA39", "SystemFillColorCriticalBrush"),
        MessageBoxImage.Question => ("\uE9CE", "AccentTextFillColorPrimaryBrush"),
        MessageBoxImage.Information => ("\uE946", "AccentTextFillColorPrimaryBrush"),
        _ => null,
    };
}
