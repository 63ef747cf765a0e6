using System.Windows;
using System.Windows.Controls;

namespace BrivaTia.Settings;

// Settings vocabulary: a page is a scrolling column under a large title, the column holds cards,
// each card is a stack of ROWS. A row is always title + description on the left and its control on
// the right; a stack is never a setting's control.
public static class SettingsKit
{
    // Page: a large title, then cards.
    public static ScrollViewer Page(string title, params UIElement[] content)
    {
        StackPanel panel = new() { Margin = new(32, 20, 32, 32) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 28, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 16) });
        // Null entries are skipped, so callers can pass a conditional card as null instead of
        // building the array by hand.
        foreach (UIElement element in content)
            if (element != null) panel.Children.Add(element);
        // Focusable is off so tabbing moves straight into the page's controls and the scroll
        // viewer itself never takes focus.
        return new() { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
    }

    public static TextBlock Header(string text) => new() { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new(2, 20, 0, 8) };

    // A card holds RowS separated by hairlines. The line BEFORE a row shows only while both are
    // visible, so the dividers fold themselves away when a Visible binding hides a row.
    public static Border Card(params UIElement[] rows)
    {
        StackPanel stack = new();
        UIElement before = null;
        foreach (UIElement item in rows) {
            // The pattern test also drops null entries; before stays on the last real row, so a
            // null never gets a divider.
            if (item is not UIElement row) continue;
            if (before != null) {
                Border divider = new() { Height = 1 };
                divider.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
                // Fresh locals per pass so each divider's handler watches its own pair of rows
                // rather than whatever the loop variables hold later.
                UIElement previous = before; UIElement current = row;
                // Visibility is read rather than IsVisible, so a row hidden only because the whole
                // card is hidden still counts as shown. The divider starts Visible and is first
                // corrected when either neighbour's IsVisible changes.
                void update(object sender, DependencyPropertyChangedEventArgs _) => divider.Visibility = previous.Visibility == Visibility.Visible && current.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
                previous.IsVisibleChanged += update; current.IsVisibleChanged += update;
                stack.Children.Add(divider);
            }
            stack.Children.Add(row);
            before = row;
        }
        Border card = new() { Child = stack };
        // Styles come by resource reference so a theme swap at run time restyles existing cards.
        card.SetResourceReference(FrameworkElement.StyleProperty, "Card");
        return card;
    }

    // The canonical Settings row: title (then description) on the LEFT, the setting's control on
    // the RIGHT, and an anonymous Grid between them. No StackPanel ever holds a setting's control.
    public static Grid Row(string title, string description = null, UIElement control = null, string glyph = null)
    {
        Grid row = new() { MinHeight = 48 };
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Column 0 takes the remaining width and wraps the text; column 1 sizes to the control, so
        // a wide control squeezes the text, never the reverse.
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        StackPanel panel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(16, 10, 16, 10) };
        TextBlock head = new() { Text = title, TextWrapping = TextWrapping.Wrap };
        if (glyph != null) {
            StackPanel line = new() { Orientation = Orientation.Horizontal };
            line.Children.Add(new TextBlock { Text = glyph, Style = BrivaTia.Foundation.Ui.IconStyle, FontSize = 16, Width = 28 });
            line.Children.Add(head);
            panel.Children.Add(line);
        } else panel.Children.Add(head);
        // The 28 matches the glyph's fixed width, so the description lines up under the title text
        // rather than under the icon.
        if (description != null) panel.Children.Add(Secondary(description, glyph == null ? 0 : 28));
        row.Children.Add(panel);
        if (control != null) {
            // The control's margin and alignment are always overwritten. Its accessible name falls
            // back to the row title only when none was set, so screen readers announce the setting
            // by name.
            if (control is FrameworkElement f) { f.Margin = new(0, 8, 16, 8); f.VerticalAlignment = VerticalAlignment.Center; if (string.IsNullOrEmpty(System.Windows.Automation.AutomationProperties.GetName(f))) System.Windows.Automation.AutomationProperties.SetName(f, title); }
            Grid.SetColumn(control, 1); row.Children.Add(control);
        }
        return row;
    }

    // A row whose only control is a Switch: the row IS a label and a toggle.
    public static Grid SwitchRow(string title, string path, string description = null) => Row(title, description, Switch(path));

    // A check box styled as a switch, bound two-way to the given path.
    public static CheckBox Switch(string path)
    {
        CheckBox box = new();
        box.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        box.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay });
        return box;
    }

    public static CheckBox Toggle(bool on, Action<bool> changed) => Kit.Toggle(on, changed);

    // A drop-down setting, bound to the selected item's value via Tag.
    public static ComboBox Choice<T>(string path, IEnumerable<(string label, T value)> items, double minWidth = 180)
    {
        // SelectedValue is read from each item's Tag, so the bound property receives the T value,
        // never the label.
        ComboBox box = new() { MinWidth = minWidth, SelectedValuePath = nameof(ComboBoxItem.Tag) };
        // A bound value that equals no Tag leaves nothing selected.
        foreach ((string label, T value) in items) box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        box.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, new System.Windows.Data.Binding(path) { Mode = System.Windows.Data.BindingMode.TwoWay });
        return box;
    }

    public static TextBlock Footer(string text) => Secondary(text, 2, 6);

    public static TextBlock Secondary(string text, double left = 0, double top = 2)
    {
        TextBlock block = new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new(left, top, 0, 0) };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    /// <summary>
    /// The handler ignores the event arguments and just runs the action; a null action fails only
    /// when clicked.
    /// </summary>
    public static Button Button(string title, Action click) { Button button = new() { Content = title, MinWidth = 80 }; button.Click += (_, _) => click(); return button; }

    public static FrameworkElement Spacer() => new Border { Height = 20 };
    public static FrameworkElement RightAligned(FrameworkElement element) { element.HorizontalAlignment = HorizontalAlignment.Right; element.Margin = new(0, 12, 0, 0); return element; }

    // A horizontal row of the given buttons, spaced 8 apart.
    public static StackPanel Buttons(params UIElement[] buttons)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        // Only buttons after the first get the 8 left margin, and it replaces any margin they had;
        // non-FrameworkElement items get no spacing.
        foreach (UIElement item in buttons) if (item != null) { if (panel.Children.Count > 0 && item is FrameworkElement f) f.Margin = new(8, 0, 0, 0); panel.Children.Add(item); }
        return panel;
    }
}
