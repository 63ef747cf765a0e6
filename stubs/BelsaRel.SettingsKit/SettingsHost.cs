// A stand-in for the maker's settings library BelsaRel.SettingsKit, which is not in this repo: the
// host that lays the settings over a window's content, and the settings view with its section list.
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace BelsaRel.SettingsKit;

/// <summary>Holds a window's content; opened settings cover it until they are closed.</summary>
public sealed class SettingsHost : Panel
{
    readonly Control _content;
    Control? _opener;

    public SettingsHost(Control content) => Children.Add(_content = content);

    /// <summary>The open settings, or null.</summary>
    public SettingsView? View { get; private set; }

    /// <summary>Opens the settings on a section (an unknown id opens the first); an open one is replaced.</summary>
    public SettingsView Open(SettingsConfig config, string section, Control? opener)
    {
        if (View is { } old) Children.Remove(old);
        _opener = opener ?? _opener;
        var view = View = new SettingsView(config, this);
        _content.IsVisible = false;
        Children.Add(view);
        view.Select(section);
        return view;
    }

    internal void Close(SettingsView view)
    {
        if (View != view) return;
        Children.Remove(view);
        View = null;
        _content.IsVisible = true;
        _opener?.Focus();
        _opener = null;
    }
}

/// <summary>The section list on the left, the chosen section's page on the right.</summary>
public sealed class SettingsView : DockPanel
{
    readonly SettingsHost _host;
    readonly ListBox _list = new() { Background = Avalonia.Media.Brushes.Transparent };
    readonly ContentControl _page = new() { Focusable = false };
    readonly TextBlock _title = Kit.Text("", 22, null, 600, false, 1.3);

    public SettingsConfig Config { get; }
    /// <summary>The id of the section shown.</summary>
    public string? Section => (_list.SelectedItem as ListBoxItem)?.Tag as string;

    internal SettingsView(SettingsConfig config, SettingsHost host)
    {
        Config = config;
        _host = host;
        AutomationProperties.SetName(_list, config.Texts.Sections);
        foreach (var section in config.Sections)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            line.Children.Add(new TextBlock { Text = section.Icon.Text, FontFamily = section.Icon.Font, FontSize = 16, VerticalAlignment = VerticalAlignment.Center });
            line.Children.Add(new TextBlock { Text = section.Title, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            var item = new ListBoxItem { Content = line, Tag = section.Id };
            AutomationProperties.SetName(item, section.Title);
            _list.Items.Add(item);
        }
        // Each choice builds its page again, so a page shows the values stored at that moment.
        _list.SelectionChanged += (_, _) =>
        {
            if (Config.Sections.FirstOrDefault(s => s.Id == Section) is not { } section) return;
            _title.Text = section.Title;
            _page.Content = section.Build(this);
        };
        var side = new DockPanel { Width = 220, Margin = new Thickness(8) };
        var heading = Kit.Text(config.Texts.Settings, 14, Kit.Text2, 600, false, 1.4);
        heading.Margin = new Thickness(12, 8, 0, 8);
        DockPanel.SetDock(heading, Dock.Top);
        side.Children.Add(heading);
        side.Children.Add(_list);
        DockPanel.SetDock(side, Dock.Left);
        Children.Add(side);

        var close = new Button { Content = config.Texts.Close, HorizontalAlignment = HorizontalAlignment.Right };
        AutomationProperties.SetAutomationId(close, "settingsClose");
        close.Click += (_, _) => Close();
        var top = new DockPanel { Margin = new Thickness(24, 16, 16, 8) };
        DockPanel.SetDock(close, Dock.Right);
        top.Children.Add(close);
        top.Children.Add(_title);
        DockPanel.SetDock(top, Dock.Top);
        Children.Add(top);
        Children.Add(_page);
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
    }

    public void Select(string id)
    {
        _list.SelectedItem = _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => (string?)i.Tag == id) ?? _list.Items.OfType<ListBoxItem>().FirstOrDefault();
        (_list.SelectedItem as ListBoxItem)?.Focus();
    }

    public void Close() => _host.Close(this);

    /// <summary>Opens a link through the settings it sits in: their OpenUrl, else the system's launcher.</summary>
    internal static void Open(Control source, string url)
    {
        if (source.FindAncestorOfType<SettingsView>()?.Config.OpenUrl is { } open) { open(url); return; }
        _ = TopLevel.GetTopLevel(source)?.Launcher.LaunchUriAsync(new Uri(url));
    }
}
