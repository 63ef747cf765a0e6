using System.ComponentModel;
using BrivaTia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;

namespace BrivaTia.Views;

/// <summary>The picture a window has while a core is running, and while it isn't.</summary>
internal static class BeamUi {
    /// <summary>A state, not a failure: the icon, what it says, and what it can be done about.</summary>
    public static Control EmptyState(string? title, string text, Control? button = null) {
        var panel = new StackPanel {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 380,
            Margin = new Thickness(32),
            Spacing = 6
        };
        // The "empty" class lets styles single out these panels.
        panel.Classes.Add("empty");
        if (title != null)
            panel.Children.Add(new TextBlock {
                Text = title,
                FontSize = 20,
                FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
        var subtitle = new TextBlock {
            Text = text,
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Palette.Brush(subtitle, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        panel.Children.Add(subtitle);
        if (button != null) {
            button.HorizontalAlignment = HorizontalAlignment.Center;
            button.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(button);
        }
        // A screen reader gets both parts as one name, e.g. "No devices. Pair one to start.", or
        // only the text when there's no title.
        Avalonia.Automation.AutomationProperties.SetName(panel, title == null ? text : title + ". " + text);
        return panel;
    }

    /// <summary>Plain text in a page, not a heading.</summary>
    public static TextBlock EmptyLine(string text) {
        var label = Ui.Secondary(text, 2, 0);
        label.FontSize = 13;
        label.Margin = new Thickness(2, 0, 0, 4);
        label.Classes.Add("empty");
        return label;
    }

    /// <summary>One place's connection, as a person reads it: a mark, filled and green or ringed
    /// and grey, and what it says.</summary>
    public static Control ReachMark(ViewModels.Reach reach, string device = "", bool oneLine = false) {
        var mark = new Avalonia.Controls.Shapes.Ellipse {
            Width = 8, Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        // Unpaired and Unknown get a hollow grey ring, and every other reach a filled green dot.
        if (reach is ViewModels.Reach.Unpaired or ViewModels.Reach.Unknown) {
            mark.StrokeThickness = 1.5;
            Palette.Brush(mark, Avalonia.Controls.Shapes.Shape.StrokeProperty, "TextFillColorTertiaryBrush");
        } else {
            Palette.Brush(mark, Avalonia.Controls.Shapes.Shape.FillProperty, "SystemFillColorSuccessBrush");
        }
        var description = DevicesViewModel.ReachText(reach, device);
        var label = Ui.Secondary(description, 0, 0);
        label.Classes.Add("reach");
        var panel = new DockPanel();
        DockPanel.SetDock(mark, Dock.Left);
        panel.Children.Add(mark);
        panel.Children.Add(label);
        // On one line the text may be cut off with an ellipsis, so the tooltip repeats the full
        // description before the help. Otherwise the text wraps, and the tooltip holds only the
        // help.
        if (oneLine) {
            label.TextWrapping = TextWrapping.NoWrap;
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTip.SetTip(panel, description + "\n" + DevicesViewModel.ReachHelp(reach));
        } else {
            panel.HorizontalAlignment = HorizontalAlignment.Left;
            ToolTip.SetTip(panel, DevicesViewModel.ReachHelp(reach));
        }
        // The icon on its own is a shape; a reader is told what sits there.
        Avalonia.Automation.AutomationProperties.SetName(panel, description);
        return panel;
    }

    /// <summary>A list's heading.</summary>
    public static ListBoxItem GroupHeader(string title) {
        var text = new TextBlock {
            Text = title,
            FontSize = 12, FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(4, 10, 0, 2)
        };
        Palette.Brush(text, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return new ListBoxItem {
            Content = text,
            // Not a row choosing anything: neither selectable nor focusable.
            IsEnabled = false, Focusable = false, IsHitTestVisible = false, MinHeight = 0,
            Padding = new Thickness(8, 2)
        };
    }

    /// <summary>Update one control whenever a device, or the core, reports something new.</summary>
    public static void Follow(Control owner, INotifyPropertyChanged source, string property, System.Action update) {
        // Runs at once so the control is right before it's ever attached.
        update();
        owner.AttachedToVisualTree += (_, _) => {
            // Removing before adding keeps exactly one handler however often the control is
            // reattached. The update then catches changes missed while detached.
            source.PropertyChanged -= Changed;
            source.PropertyChanged += Changed;
            update();
        };
        owner.DetachedFromVisualTree += (_, _) => source.PropertyChanged -= Changed;
        // Subscribed straight away as well, so changes made before the first attach still reach
        // the control.
        source.PropertyChanged += Changed;

        void Changed(object? sender, PropertyChangedEventArgs e) {
            // Only the named property triggers. A null name, which by convention means everything
            // changed, doesn't match, so it doesn't update.
            if (e.PropertyName == property)
                update();
        }
    }
}
