// A stand-in for the maker's settings library BelsaRel.SettingsKit, which is not in this repo: the
// parts a settings page is built from — page, group, row, switch, text field, buttons, links, notes.
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelsaRel.SettingsKit;

public enum SettingsTone { Muted }

public enum SettingsButtonKind { Standard, Destructive }

/// <summary>A switch that reports each change of its state, made by a click or from code.</summary>
public sealed class SettingsSwitch : ToggleSwitch
{
    protected override Type StyleKeyOverride => typeof(ToggleSwitch);
}

/// <summary>A text box and the width it takes in its row.</summary>
public sealed class SettingsTextField : ContentControl
{
    public TextBox Box { get; } = new();
    public string Text => Box.Text ?? "";
    public SettingsTextField() => Content = Box;
}

/// <summary>Text in the kit's look; a brush key follows the theme.</summary>
public static class Kit
{
    internal const string Text2 = "BelsaRelSettings.Text2";
    static readonly IBrush Fill = new SolidColorBrush(Color.FromUInt32(0x0D808080));
    static readonly IBrush Stroke = new SolidColorBrush(Color.FromUInt32(0x30808080));
    internal static readonly IBrush Critical = new SolidColorBrush(Color.FromUInt32(0xFFD13438));

    public static TextBlock Text(string text, double size, string? brushKey, int weight, bool wrap, double lineHeight)
    {
        var block = new TextBlock
        {
            Text = text, FontSize = size, FontWeight = (FontWeight)weight, LineHeight = size * lineHeight,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center,
        };
        if (brushKey is not null) block.Bind(TextBlock.ForegroundProperty, block.GetResourceObservable(brushKey));
        return block;
    }

    internal static Border Card(Control child) =>
        new() { Child = child, Background = Fill, BorderBrush = Stroke, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };

    internal static Border Divider() => new() { Height = 1, Background = Stroke };
}

public static class SettingsUi
{
    public static SettingsSwitch Switch(bool on, Action<bool> changed)
    {
        var control = new SettingsSwitch { IsChecked = on, OnContent = null, OffContent = null, MinWidth = 0 };
        control.IsCheckedChanged += (_, _) => changed(control.IsChecked == true);
        return control;
    }

    public static SettingsTextField TextField(string text, string? placeholder = null)
    {
        var field = new SettingsTextField();
        field.Box.Text = text;
        field.Box.PlaceholderText = placeholder;
        return field;
    }

    /// <summary>Groups one under the other, scrolling as one; a null group is left out.</summary>
    public static Control Page(params Control?[] groups)
    {
        var stack = new StackPanel { Spacing = 24, Margin = new Thickness(24, 8, 24, 24) };
        foreach (var group in groups)
            if (group is not null) stack.Children.Add(group);
        return new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    /// <summary>A heading, the rows on one card with a line between each, and help lines below.</summary>
    public static Control Group(string? title, Control?[] rows, params string[] help)
    {
        var group = new StackPanel { Spacing = 6 };
        if (title is not null) group.Children.Add(Kit.Text(title, 14, null, 600, true, 1.4));
        var card = new StackPanel();
        foreach (var row in rows)
        {
            if (row is null) continue;
            if (card.Children.Count > 0) card.Children.Add(Kit.Divider());
            card.Children.Add(row);
        }
        group.Children.Add(Kit.Card(card));
        foreach (var line in help) group.Children.Add(Note(line, SettingsTone.Muted));
        return group;
    }

    /// <summary>A title and its help on the left, the control on the right, anything extra below.</summary>
    public static Control Row(string? title, string? help = null, Control? control = null, Control? extra = null)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(16, 10), MinHeight = 32 };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        if (title is not null) text.Children.Add(Kit.Text(title, 14, null, 400, true, 1.4));
        if (help is not null) text.Children.Add(Note(help, SettingsTone.Muted));
        row.Children.Add(text);
        if (control is not null)
        {
            control.VerticalAlignment = VerticalAlignment.Center;
            control.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
        }
        if (extra is not null)
        {
            extra.Margin = new Thickness(0, 8, 0, 0);
            Grid.SetRow(extra, 1);
            Grid.SetColumnSpan(extra, 2);
            row.Children.Add(extra);
        }
        return row;
    }

    /// <summary>A row that opens its address.</summary>
    public static Control LinkRow(SettingsLink link)
    {
        var button = new Button
        {
            Content = Row(link.Title, control: new TextBlock { Text = "↗", FontSize = 14 }), Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
        };
        AutomationProperties.SetName(button, link.Title);
        ToolTip.SetTip(button, link.Url);
        button.Click += (_, _) => SettingsView.Open(button, link.Url);
        return button;
    }

    public static TextBlock Note(string text, SettingsTone tone) => Kit.Text(text, 12, Kit.Text2, 400, true, 1.5);

    public static Button Button(string text, Action click, SettingsButtonKind kind = SettingsButtonKind.Standard, bool enabled = true)
    {
        var button = new Button { Content = text, IsEnabled = enabled };
        if (kind == SettingsButtonKind.Destructive) button.Foreground = Kit.Critical;
        AutomationProperties.SetName(button, text);
        button.Click += (_, _) => click();
        return button;
    }

    public static Control Buttons(params Control[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var button in buttons) panel.Children.Add(button);
        return panel;
    }

    /// <summary>A folder shown whole and selectable, not edited here.</summary>
    public static Control PathBox(string path) =>
        new TextBox { Text = path, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("DejaVu Sans Mono, Liberation Mono, monospace"), FontSize = 12 };
}
