using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using BrivaTia.Shell;

namespace BrivaTia.Views;

/// <summary>
/// One look for every modal: a fixed width, titled, plain, and no frame of
/// its own. A sheet that grows taller as the text wraps, up to a cap. The
/// body scrolls once it reaches that cap; the footer stays put and keeps its
/// buttons.
/// </summary>
internal static class DialogKit
{
    public const double Width = 480.0;

    public static void Prepare(Window window, string title, double width = Width, double minWidth = 0)
    {
        Ui.Prepare(window);
        window.Title = title;
        window.Width = width;
        window.MinWidth = minWidth;
        // The height follows the content up to MaxHeight (720). Past that, the scroller from
        // Layout scrolls the body.
        window.SizeToContent = SizeToContent.Height;
        window.MaxHeight = 720;
        window.CanResize = false;
        window.CanMinimize = false;
        window.CanMaximize = false;
        window.ShowInTaskbar = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    /// <summary>
    /// Flat footer with a faint shading behind the buttons and no outline
    /// around it.
    /// </summary>
    public static Border Footer(out DockPanel row)
    {
        // With LastChildFill off, the right-docked button stack keeps its own width and stays
        // against the right edge.
        row = new DockPanel { LastChildFill = false };
        return new Border
        {
            Child = row,
            Padding = new Thickness(24, 16),
            Background = new SolidColorBrush(Color.FromArgb(0x12, 0x80, 0x80, 0x80)),
        };
    }

    /// <summary>
    /// Fills the footer: an optional control on the left, the buttons stacked
    /// on the right. Margins of the children are reset so only the footer's
    /// padding and the stack's spacing apply.
    /// </summary>
    public static void FillFooter(DockPanel row, Control? left, params System.Collections.Generic.IReadOnlyList<Button> buttons)
    {
        // Clearing first lets the same row be filled again without doubling its children.
        row.Children.Clear();
        if (left is not null)
        {
            DockPanel.SetDock(left, Dock.Left);
            left.Margin = new Thickness(0);
            row.Children.Add(left);
        }

        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (Button button in buttons)
        {
            button.Margin = new Thickness(0);
            panel.Children.Add(button);
        }
        DockPanel.SetDock(panel, Dock.Right);
        row.Children.Add(panel);
    }

    /// <summary>
    /// The footer is docked to the bottom; the body fills the remainder inside
    /// a vertical scroller so long content never pushes the buttons away.
    /// </summary>
    public static Control Layout(Control body, Border footer)
    {
        DockPanel panel = new();
        // The footer must be added before the scroller, because the DockPanel's last child fills
        // the remaining space. In the other order the scroller would take the room meant for the
        // buttons.
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);
        // Horizontal scrolling is disabled so the body is measured at the window's width and its
        // text wraps. The scroller is not focusable, so it takes no tab stop.
        panel.Children.Add(new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        return panel;
    }

    public static StackPanel Column() => new() { Margin = new Thickness(24, 22) };

    public static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 20,
        FontWeight = FontWeight.SemiBold,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8),
    };

    public static TextBlock Line(string text, double top = 0) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, top, 0, 0),
    };

    public static TextBlock Quiet(string text, double gap = 8)
    {
        TextBlock block = Ui.Secondary(text, 0, gap);
        block.FontSize = 12;
        return block;
    }

    public static TextBlock ErrorLine()
    {
        // The error line starts empty and hidden. The caller sets its text and shows it.
        TextBlock block = Quiet("", 6);
        Palette.Brush<TextBlock>(block, TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
        block.IsVisible = false;
        return block;
    }

    /// <summary>
    /// A plain button with a minimum width, centred content and an
    /// accessible name matching its title.
    /// </summary>
    public static Button Plain(string title, System.Action click)
    {
        Button button = new()
        {
            Content = title,
            MinWidth = 96,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The one primary action in a dialog. "accent" is the class the fluent
    /// theme uses for a filled button.
    /// </summary>
    public static Button Accent(string title, System.Action click)
    {
        Button button = Plain(title, click);
        button.Classes.Add("accent");
        return button;
    }

    /// <summary>
    /// Flat text in the accent colour: a small link-like action instead of
    /// spending drawn weight on a second button beside the primary action.
    /// </summary>
    public static Button Link(string title, System.Action click)
    {
        Button button = new()
        {
            Content = title,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Palette.Brush<Button>(button, Button.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A code shown large and monospaced, selectable so it can be copied, and
    /// named for screen readers by its letters and digits only.
    /// </summary>
    public static TextBlock Code(string display, string spoken)
    {
        SelectableTextBlock block = new()
        {
            Text = display,
            FontFamily = Ui.Monospace,
            FontSize = 32,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 12),
        };
        // For example, spoken "AB-12" becomes the name "A B 1 2", so each character is read on its
        // own. A spoken text with no letters or digits gives an empty name.
        AutomationProperties.SetName(block, string.Join(" ", spoken.Where(char.IsLetterOrDigit)));
        return block;
    }

    /// <summary>
    /// A button that copies whatever the text function returns; the label
    /// flips to Copied for a moment so nobody fires it twice.
    /// </summary>
    public static Button CopyButton(System.Func<string> text, string? title = null)
    {
        string label = title ?? Strings.Get("common.copy");
        Button button = new() { Content = label, MinWidth = 80, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(button, label);
        button.Click += async (_, _) =>
        {
            Ui.CopyText(button, text());
            button.Content = Strings.Get("common.copied");
            // Each click starts its own 1500 ms wait and then puts the original label back.
            await Task.Delay(1500);
            button.Content = label;
        };
        return button;
    }

    /// <summary>
    /// A labelled fingerprint with a copy button beside the label and the
    /// value shown below in grouped, monospaced form.
    /// </summary>
    public static Control Fingerprint(string label, string fingerprint)
    {
        StackPanel group = new() { Margin = new Thickness(0, 0, 0, 10) };

        DockPanel header = new();
        // The copy button is added first and docked right, so it keeps its width. The label fills
        // the rest and is trimmed with an ellipsis.
        Button copy = CopyButton(() => fingerprint);
        DockPanel.SetDock(copy, Dock.Right);
        header.Children.Add(copy);
        header.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });

        group.Children.Add(header);
        group.Children.Add(Ui.Selectable(Groups(fingerprint), 13, true, Ui.Monospace));
        return group;
    }

    /// <summary>
    /// Shows the fingerprint's dash-separated groups separated by spaces.
    /// </summary>
    public static string Groups(string fingerprint) => fingerprint.Replace('-', ' ');

    /// <summary>
    /// For example, "ab12-cd34-ef56" gives "ab12 cd34". Splitting on spaces too also accepts the
    /// grouped form. With fewer than two groups, whatever groups exist are joined.
    /// </summary>
    public static string ShortFingerprint(string fingerprint) => string.Join(" ", fingerprint.Split('-', ' ').Take(2));

    public static Border GreyBox(Control content) => new()
    {
        Child = content,
        Padding = new Thickness(12),
        CornerRadius = new CornerRadius(6),
        Background = new SolidColorBrush(Color.FromArgb(0x12, 0x80, 0x80, 0x80)),
    };

    /// <summary>
    /// Canonical present for every dialog this app opens. While the focus gate
    /// holds, the dialog is shown without being activated. A dialog that is
    /// already visible is only raised again. Without a visible owner the
    /// dialog is centred on the screen and kept on top.
    /// </summary>
    public static void Present(Window dialog, Window? owner)
    {
        // The gate is read once, so the show, the topmost flag and the activation all agree even
        // if it changes meanwhile.
        bool suppress = FocusGate.IsHolding;
        // ShowActivated only affects a window that is not yet shown, so a dialog that is already
        // visible is raised through Activate alone, and only while the gate is open.
        dialog.ShowActivated = !suppress;
        if (dialog.IsVisible)
        {
            if (!suppress) dialog.Activate();
            return;
        }

        // An owner that is hidden cannot anchor a dialog, so that case is shown unowned like a
        // missing owner.
        if (owner is not null && owner.IsVisible) dialog.Show(owner);
        else
        {
            // Prepare sets CenterOwner, which has no owner to centre on in this branch, so the
            // screen is used instead.
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // While the gate holds, an unowned dialog is not forced above other windows.
            dialog.Topmost = !suppress;
            dialog.Show();
        }
        if (!suppress) dialog.Activate();
    }
}
