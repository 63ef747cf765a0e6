using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BrivaTia.Foundation;

namespace BrivaTia.Foundation;

/// <summary>
/// Page parts shared by the settings screens: titled groups of rows on rounded,
/// bordered cards.
/// </summary>
public static class SettingsParts
{
    /// <summary>
    /// Space above every group after the first; also the top margin of each Group and the full
    /// margin of a GroupTitle that is not first.
    /// </summary>
    public const double GroupGap = 18;
    public const double RowHeight = 46;
    public const double CardPadding = 12;

    /// A page: a vertical stack that fills the settings window.
    public static StackPanel Page(params UIElement[] parts)
    {
        // Null parts are skipped, so callers can pass a conditional part as null instead of
        // building the array by hand.
        var page = new StackPanel();
        foreach (var part in parts) if (part != null) page.Children.Add(part);
        return page;
    }

    /// The title of a group of related controls.
    public static TextBlock GroupTitle(string text, bool first = false) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = SettingsPanel.Heading,
        Margin = new Thickness(2, first ? 0 : GroupGap, 0, 6),
        TextWrapping = TextWrapping.Wrap
    };

    /// A titled group of rows.
    public static StackPanel Group(string title, params UIElement[] rows)
    {
        // The title is always built as first because the group carries the GroupGap on its own
        // margin; counting it twice would double the space.
        var group = new StackPanel();
        group.Children.Add(GroupTitle(title, true));
        group.Children.Add(Card(rows));
        group.Margin = new Thickness(0, GroupGap, 0, 0);
        return group;
    }

    /// A card that paints the rows on their own: a rounded, bordered surface that
    /// holds the rows with a hairline between them. No title of its own.
    public static Border Card(params UIElement[] rows)
    {
        var body = new StackPanel();
        // The row placed last; a divider goes in only between two real rows, so one row gives none
        // and null rows never leave a divider behind.
        UIElement prev = null;
        foreach (var row in rows)
        {
            if (row == null) continue;
            if (prev != null)
            {
                // A hairline dividing one row from the next, the Settings idiom.
                var divider = new Border { Height = 1 };
                divider.SetResourceReference(Border.BackgroundProperty, "SetBorder");
                // A copy of prev for the handlers: prev is reassigned on the next pass, and a
                // handler reading it would test the wrong row.
                var before = prev;
                // A hidden row takes its divider with it, or the card opens with a
                // stray line above its first visible row.
                before.IsVisibleChanged += (_, _) => divider.Visibility =
                    before.Visibility == Visibility.Visible && row.Visibility == Visibility.Visible
                        ? Visibility.Visible : Visibility.Collapsed;
                // Either row changing visibility updates the shared divider; it shows only while
                // both neighbours are visible.
                row.IsVisibleChanged += (_, _) => divider.Visibility =
                    before.Visibility == Visibility.Visible && row.Visibility == Visibility.Visible
                        ? Visibility.Visible : Visibility.Collapsed;
                body.Children.Add(divider);
            }
            body.Children.Add(row);
            prev = row;
        }
        var card = new Border
        {
            Child = body,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(CardPadding, 0, CardPadding, 0)
        };
        card.SetResourceReference(Border.BackgroundProperty, "SetSurface");
        card.SetResourceReference(Border.BorderBrushProperty, "SetBorder");
        return card;
    }

    /// A settings row: a header plus description on the left, the control on the right.
    public static Grid Row(string label, string sub = null, UIElement control = null)
    {
        // A row never shrinks below RowHeight (46), even with a short label and no control.
        var row = new Grid { MinHeight = RowHeight };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The right margin equal to CardPadding keeps the text clear of the control column.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, CardPadding, 8) };
        text.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        if (sub != null) text.Children.Add(Sub(sub));
        row.Children.Add(text);

        // A null control, or one that is not a FrameworkElement, leaves a text-only row.
        if (control is FrameworkElement view)
        {
            view.Margin = new Thickness(0, 8, 0, 8);
            view.VerticalAlignment = VerticalAlignment.Center;
            // Plain text on the right reads as secondary text; a link inside keeps
            // reading as one.
            if (view is TextBlock block && block.Inlines.FirstInline is not Hyperlink)
            {
                block.FontSize = 13;
                block.SetResourceReference(TextBlock.ForegroundProperty, "SetText2");
            }
            // A control without an accessible name of its own takes the row label, so screen
            // readers announce what it sets; a name already given wins.
            if (string.IsNullOrEmpty(AutomationProperties.GetName(view)))
                AutomationProperties.SetName(view, label);
            Grid.SetColumn(view, 1);
            row.Children.Add(view);
        }
        return row;
    }

    /// The small descriptive line under a row's title.
    public static TextBlock Sub(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 0)
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "SetText2");
        return block;
    }

    /// A standalone note line (such as the restart note under a row).
    public static TextBlock Note(string text)
    {
        var block = Sub(text);
        block.Margin = new Thickness(2, 6, 0, 0);
        return block;
    }

    /// A toggle switch: a check box in the ToggleSwitch style.
    public static CheckBox Switch()
    {
        var sw = new CheckBox();
        sw.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        return sw;
    }

    /// A setting row that is a switch.
    public static Grid SwitchRow(string label, string sub, CheckBox box) => Row(label, sub, box);

    /// A setting row that chooses one of several options.
    public static Grid ChoiceRow(string label, string sub, ComboBox choice) => Row(label, sub, choice);

    /// A text link that runs an action when clicked.
    public static TextBlock Link(string text, Action open, string tooltip = null)
    {
        // The accent colour goes on the Hyperlink itself, not the TextBlock, so Row's
        // secondary-text colour for plain text blocks never reaches it.
        var link = new Hyperlink(new Run(text)) { ToolTip = tooltip };
        link.SetResourceReference(TextElement.ForegroundProperty, "SetAccent");
        link.Click += (_, _) => open();
        var block = new TextBlock(link) { FontSize = 13 };
        // The accessible name is the visible text, which Row then keeps rather than replacing with
        // its label.
        AutomationProperties.SetName(block, text);
        return block;
    }

    /// How LinkLine renders its link.
    public static LinkRowStyle LinkStyle { get; set; }

    /// A full line link at 15pt, with a trailing arrow-out glyph for a page that
    /// leaves the app; in the LabelAndLink style, a row with the label and a link.
    public static Grid LinkLine(string text, Action open, string tooltip = null,
        bool enabled = true, string linkText = null, bool external = false)
    {
        // LinkStyle is static, so it applies to every LinkLine built after it is set, across all
        // settings pages.
        if (LinkStyle == LinkRowStyle.LabelAndLink)
        {
            // In this style linkText, when given, is the clickable word and text becomes the row
            // label; otherwise both show text.
            var rowLink = Link(linkText ?? text, open, tooltip);
            rowLink.IsEnabled = enabled;
            // A disabled link is also dimmed to half opacity so it looks unavailable.
            if (!enabled) rowLink.Opacity = 0.5;
            return Row(text, null, rowLink);
        }
        // In the full-line style linkText is not used; the whole text is the link.
        var link = Link(text, open, tooltip);
        link.FontSize = 15;
        link.IsEnabled = enabled;
        if (!enabled) link.Opacity = 0.5;
        link.VerticalAlignment = VerticalAlignment.Center;
        link.Margin = new Thickness(0, 8, 0, 8);
        var line = new Grid { MinHeight = RowHeight };
        line.ColumnDefinitions.Add(new ColumnDefinition());
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.Children.Add(link);
        if (external)
        {
            var arrow = new TextBlock
            {
                Text = "\uE8A7", // the arrow-out glyph: the page leaves the app
                FontFamily = SettingsPanel.IconFont,
                FontSize = CardPadding,
                VerticalAlignment = VerticalAlignment.Center
            };
            arrow.SetResourceReference(TextBlock.ForegroundProperty, "SetText2");
            Grid.SetColumn(arrow, 1);
            line.Children.Add(arrow);
        }
        return line;
    }

    public static Grid LinkRow(string label, string linkText, Action open, string tooltip = null) =>
        Row(label, null, Link(linkText, open, tooltip));

    /// A standard settings button with a label.
    public static Button Button(string text, Action click)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => click();
        return button;
    }

    /// The About page: a product header (icon, name, version, description) over the
    /// given groups.
    public static StackPanel About(ImageSource icon, string name, string version, string description,
        params UIElement[] groups)
    {
        var header = new Grid { Margin = new Thickness(2) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        // Without an icon, the details sit in the first column's space with no left gap, as their
        // margin below shows.
        if (icon != null) header.Children.Add(new Image
        {
            Source = icon, Width = 84, Height = 84, VerticalAlignment = VerticalAlignment.Center
        });
        var details = new StackPanel
        {
            Margin = new Thickness(icon == null ? 0 : 16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        details.Children.Add(new TextBlock
        {
            Text = name, FontSize = 22, FontWeight = FontWeights.Bold, FontFamily = SettingsPanel.TitleFont,
            TextWrapping = TextWrapping.Wrap
        });
        var ver = Sub(version);
        ver.FontSize = 13;
        ver.Margin = new Thickness(0, 2, 0, 0);
        details.Children.Add(ver);
        var desc = Sub(description);
        desc.FontSize = 13.5;
        desc.Margin = new Thickness(0, 8, 0, 0);
        details.Children.Add(desc);
        Grid.SetColumn(details, 1);
        header.Children.Add(details);

        var page = Page(header);
        // Null groups are skipped here as Page skips null parts.
        foreach (var group in groups) if (group != null) page.Children.Add(group);
        return page;
    }
}
