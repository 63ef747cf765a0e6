using System.Windows;
using System.Windows.Controls;

namespace BrivaTia.Foundation;

/// <summary>
/// The window's command strip under the system caption: the menus on the left, then the command
/// buttons, the status button on the right, and the page grid below. When the window is too
/// narrow for the buttons they fold into a "…" menu with the same commands. Becomes the
/// window's Content.
/// </summary>
public sealed class CompactTitleBar
{
    private readonly StackPanel _commands = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 0) };
    private readonly MenuItem _overflow = new() { Header = "\u2026", Visibility = Visibility.Collapsed };
    private double _commandsWidth;

    public Border Bar { get; }
    public Menu Menu { get; }
    public Button Status { get; }

    public CompactTitleBar(Window window, Grid content, Menu menu, (Button Button, string Title, Action Action)[] commands, Button status)
    {
        Menu = menu;
        Status = status;
        foreach (var (button, title, action) in commands)
        {
            button.Margin = new Thickness(0, 2, 4, 2);
            button.ToolTip ??= title;
            _commands.Children.Add(button);
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => action();
            _overflow.Items.Add(item);
        }
        _overflow.SetResourceReference(FrameworkElement.StyleProperty, "CompactMenuItem");
        AutomationIds.Id(_overflow, "TitleBar.More");
        menu.Items.Add(_overflow);
        menu.VerticalAlignment = VerticalAlignment.Center;
        foreach (var top in menu.Items.OfType<MenuItem>())
        {
            top.SetResourceReference(FrameworkElement.StyleProperty, "CompactMenuItem");
            Flatten(top);
            // Items rebuilt on opening (Help) get the compact look too; this handler runs after the
            // menu's own, which was added before the bar existed.
            top.SubmenuOpened += (_, e) => { if (ReferenceEquals(e.OriginalSource, top)) Flatten(top); };
        }
        status.Margin = new Thickness(8, 2, 8, 2);
        status.MaxWidth = 260;

        var row = new DockPanel { LastChildFill = false, MinHeight = 36 };
        DockPanel.SetDock(menu, Dock.Left);
        DockPanel.SetDock(_commands, Dock.Left);
        DockPanel.SetDock(status, Dock.Right);
        row.Children.Add(menu);
        row.Children.Add(_commands);
        row.Children.Add(status);
        Bar = new Border { Child = row, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(4, 0, 4, 0) };
        Bar.SetResourceReference(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");
        AutomationIds.Id(Bar, "TitleBar");

        var root = new DockPanel();
        DockPanel.SetDock(Bar, Dock.Top);
        root.Children.Add(Bar);
        root.Children.Add(content);
        window.Content = root;
        Bar.SizeChanged += (_, _) => Fit();
        Bar.Loaded += (_, _) => Fit();
    }

    /// <summary>Shows the buttons when they fit beside the menus and the status, the "…" menu otherwise.</summary>
    private void Fit()
    {
        if (_commands.Visibility == Visibility.Visible && _commands.ActualWidth > 0) _commandsWidth = _commands.ActualWidth + 16;
        var room = Bar.ActualWidth - Menu.ActualWidth - Status.ActualWidth - 24
            + (_overflow.Visibility == Visibility.Visible ? _overflow.ActualWidth : 0);
        var fits = room >= _commandsWidth;
        _commands.Visibility = fits ? Visibility.Visible : Visibility.Collapsed;
        _overflow.Visibility = fits ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Gives an item's submenu, at every depth, the compact item and separator styles.</summary>
    public static void Flatten(MenuItem item)
    {
        foreach (var child in item.Items)
        {
            if (child is MenuItem sub)
            {
                sub.SetResourceReference(FrameworkElement.StyleProperty, "CompactMenuItem");
                Flatten(sub);
            }
            else if (child is Separator separator)
                separator.SetResourceReference(FrameworkElement.StyleProperty, "CompactMenuSeparator");
        }
    }
}
