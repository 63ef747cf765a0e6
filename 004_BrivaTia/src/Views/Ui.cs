/*
 * Builds the app's Avalonia controls in code: small factories for buttons, text, icons, cards,
 * setting rows, choices and pages, each returning a ready control that callers nest into one
 * another. Colours come through Palette.Brush, which binds a property to a resource key instead of
 * copying a brush, so built controls recolour when the theme's resources change. Page, Card and
 * Row are the outer frames, and Button, Icon, Secondary and Choice fill them. Windows go through
 * Prepare once when built and through Present each time they are shown.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using BrivaTia.Foundation;
using BrivaTia.Shell;

namespace BrivaTia.Views;

/// <summary>Looks up a brush by its resource key and follows it when the theme changes.</summary>
public static class Palette
{
    /// <summary>
    /// Binds the property to the resource's observable, so the value updates whenever the resource
    /// under that key is replaced, as on a theme switch. It returns the same control, so a call can
    /// sit inside an initializer or a return expression.
    /// </summary>
    public static T Brush<T>(this T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }
}

/// <summary>The small parts every page and window is built from.</summary>
public static class Ui
{
    public enum CalloutStyle { Info }

    /// <summary>
    /// A fallback list: the first family installed is used, ending in the generic monospace family.
    /// </summary>
    public static FontFamily Monospace { get; } = new("DejaVu Sans Mono, Liberation Mono, monospace");

    /// <summary>What every window shares before it is filled.</summary>
    public static void Prepare(Window window)
    {
        AppIcons.Apply(window);
        // Bound, not set once, so the background follows a theme change.
        window.Brush(Window.BackgroundProperty, "WindowBackgroundBrush");
    }

    /// <summary>Shows a window, or raises it again; while the focus gate holds it is not activated.</summary>
    public static void Present(Window window)
    {
        // Read once, so the activation flag and the Activate call below agree even if the gate
        // changes in between.
        var suppress = FocusGate.IsHolding;
        // A minimized window is restored first, so raising it puts it back on screen.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        // Set before Show, because the flag applies when the window is shown; a window that is
        // already visible is only raised by the Activate call.
        window.ShowActivated = !suppress;
        if (!window.IsVisible) window.Show();
        if (!suppress) window.Activate();
    }

    /// <summary>
    /// Null when the control is not yet attached or its top level is not a Window.
    /// </summary>
    public static Window? WindowOf(Control control) => TopLevel.GetTopLevel(control) as Window;

    /// <summary>
    /// The clipboard write is not awaited; with no top level or no clipboard, nothing is copied.
    /// </summary>
    public static void CopyText(Control control, string text) =>
        _ = TopLevel.GetTopLevel(control)?.Clipboard?.SetTextAsync(text);

    /// <summary>
    /// A whole number grouped in the user's culture, e.g. 1234567 becomes 1,234,567 under en-US.
    /// </summary>
    public static string N(int number) => number.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>Figures of one width, so a count doesn't jiggle as it changes.</summary>
    public static void Tabular(TextBlock text) => text.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };

    public static Image Logo(double size) => AppIcons.LogoImage(size);

    /// <summary>
    /// The glyph is text in an icon font; fillWhenMonochrome picks Icons.FilledFont over
    /// Icons.Regular. With no brush key, the foreground is inherited from the parent.
    /// </summary>
    public static TextBlock Icon(string glyph, double size = 16, string? brushKey = null, bool fillWhenMonochrome = false)
    {
        var icon = new TextBlock
        {
            Text = glyph, FontSize = size, VerticalAlignment = VerticalAlignment.Center,
            FontFamily = fillWhenMonochrome ? Icons.FilledFont : Icons.Regular,
        };
        if (brushKey != null) icon.Brush(TextBlock.ForegroundProperty, brushKey);
        return icon;
    }

    public static Button Button(string text, Action click, string? glyph = null, bool primary = false)
    {
        // Plain text content, replaced below by icon and label side by side when a glyph is given.
        var button = new Button { Content = text, VerticalAlignment = VerticalAlignment.Center };
        if (glyph != null)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(Icon(glyph));
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            button.Content = content;
        }
        if (primary) button.Classes.Add("accent");
        // The accessible name is the text even when the content is a panel.
        AutomationProperties.SetName(button, text);
        // The event arguments are dropped, since click takes none.
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>A row of buttons; a missing one leaves no gap.</summary>
    public static StackPanel Buttons(params Control?[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Null entries are skipped, so a caller can pass cond ? button : null and the spacing
        // closes up.
        foreach (var button in buttons)
            if (button != null) panel.Children.Add(button);
        return panel;
    }

    public static Button GlyphButton(string glyph, string name, Action click)
    {
        var button = new Button { Content = Icon(glyph), Padding = new Thickness(8, 6), VerticalAlignment = VerticalAlignment.Center };
        // Only a glyph shows, so the name goes to both the accessible name and a tooltip.
        AutomationProperties.SetName(button, name);
        ToolTip.SetTip(button, name);
        button.Click += (_, _) => click();
        return button;
    }

    public static TextBlock Secondary(string text, double left = 0, double top = 0)
    {
        // Margins are set only on the left and top; right and bottom stay zero.
        var block = new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(left, top, 0, 0) };
        return block.Brush(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
    }

    public static SelectableTextBlock Selectable(string text, double size, bool wrap, FontFamily? font = null)
    {
        var block = new SelectableTextBlock { Text = text, FontSize = size, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap };
        // A null font keeps the inherited family.
        if (font != null) block.FontFamily = font;
        return block;
    }

    public static Control Callout(CalloutStyle style, string text)
    {
        var line = new DockPanel();
        var icon = Icon(Icons.Info, 16, "AccentTextFillColorPrimaryBrush");
        icon.Margin = new Thickness(0, 0, 10, 0);
        // Top-aligned, so the icon stays beside the first line when the text wraps.
        icon.VerticalAlignment = VerticalAlignment.Top;
        // Docked left, so the text added after it, as the panel's last child, fills the rest of
        // the width.
        DockPanel.SetDock(icon, Dock.Left);
        line.Children.Add(icon);
        line.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        var callout = new Border { Child = line, Padding = new Thickness(12), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
        callout.Brush(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        return callout.Brush(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
    }

    /// <summary>Rows on one card, a divider between each.</summary>
    public static Border Card(params Control[] rows)
    {
        var stack = new StackPanel();
        foreach (var row in rows)
        {
            // A divider goes before every row but the first: three rows give row, divider, row,
            // divider, row, and no rows give an empty card.
            if (stack.Children.Count > 0)
                stack.Children.Add(new Border { Height = 1 }.Brush(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush"));
            stack.Children.Add(row);
        }
        var card = new Border { Child = stack, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1) };
        card.Brush(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        return card.Brush(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
    }

    /// <summary>A title with its help on the left, a control on the right, and anything extra below.</summary>
    public static Grid Row(string? title, string? help = null, Control? change = null, Control? extra = null)
    {
        // The * column takes the width left after the Auto column sizes to the control. The second
        // row has no height when there is no extra.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto"), Margin = new Thickness(16, 12) };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        if (title != null) text.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap });
        if (help != null) text.Children.Add(Secondary(help));
        row.Children.Add(text);
        if (change != null)
        {
            // The given control's alignment and margin are overwritten here.
            change.VerticalAlignment = VerticalAlignment.Center;
            change.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(change, 1);
            row.Children.Add(change);
        }
        if (extra != null)
        {
            Grid.SetRow(extra, 1);
            // The extra spans both columns, under the title and the control.
            Grid.SetColumnSpan(extra, 2);
            row.Children.Add(extra);
        }
        return row;
    }

    public static ComboBox Choice<T>(IEnumerable<(string Label, T Value)> items, T selected, Action<T> changed, double width = double.NaN)
    {
        // A NaN width leaves the box sized by its content and layout.
        var box = new ComboBox { Width = width, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (label, value) in items)
        {
            // The value rides in Tag, so the handler can hand it back typed.
            var item = new ComboBoxItem { Content = label, Tag = value };
            box.Items.Add(item);
            // When no value equals selected, nothing is chosen; when several do, the last one
            // stays selected.
            if (EqualityComparer<T>.Default.Equals(value, selected)) box.SelectedItem = item;
        }
        // Attached after filling, so the initial selection does not call changed. A null Tag fails
        // the type pattern, so a null value is never reported.
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is ComboBoxItem { Tag: T value }) changed(value); };
        return box;
    }

    public static Expander Expander(string header, Control content, bool expanded) =>
        new() { Header = header, Content = content, IsExpanded = expanded, HorizontalAlignment = HorizontalAlignment.Stretch };

    public static ListBoxItem NavItem(Control content, object tag, string name)
    {
        var item = new ListBoxItem { Content = content, Tag = tag };
        // The content is a control, so the item gets its accessible name separately.
        AutomationProperties.SetName(item, name);
        return item;
    }

    public static Control NavLine(string glyph, string text)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        line.Children.Add(Icon(glyph));
        line.Children.Add(new TextBlock { Text = text, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        return line;
    }

    /// <summary>A page: its title over its content, scrolling as one.</summary>
    public static Control Page(string title, params Control[] content)
    {
        var stack = new StackPanel { Margin = new Thickness(32, 24), Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        foreach (var control in content) stack.Children.Add(control);
        // Horizontal scrolling is off, so the stack gets the viewport's width and long text wraps
        // instead of running sideways.
        return new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }
}
