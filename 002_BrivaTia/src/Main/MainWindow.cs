/*
 * Builds the app's main window: a sidebar list of sections on the left, the selected page on the
 * right, and a title bar carrying menus, the add-device and send commands, and a connection status
 * button. One instance at a time is kept in s_shared, reached through ShowSingle, and it needs the
 * static Model to be set first. Choosing a sidebar entry runs ShowPage, which creates each page on
 * first use and then reuses it. Every Changed event from the model runs Refresh, which rewrites
 * the transfer counts, the status button and the core banner. Closing unhooks the model and pages
 * and may quit the app.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BrivaTia.Client;
using BrivaTia.Direct;
using BrivaTia.Foundation;
using BrivaTia.History;
using BrivaTia.Model;
using BrivaTia.Pairing;
using BrivaTia.Settings;
using BrivaTia.Shell;
using HistoryPage = BrivaTia.History.HistoryPage;

namespace BrivaTia.Main;

/// <summary>
/// The main window: a sidebar with the sections and the page bodies, with the app's commands and
/// the connection status in the title bar.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// The one open main window, set by the factory passed to WindowClosing.ShowSingle and cleared
    /// in the Closed handler only when it still points at this instance.
    /// </summary>
    static MainWindow? s_shared;

    /// <summary>
    /// Must be assigned before ShowSingle is called; while it is null ShowSingle does nothing.
    /// </summary>
    public static BeamModel? Model { get; set; }

    readonly BeamModel _model;
    readonly ListBox _nav = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    readonly ContentControl _page = new() { Focusable = false };
    /// <summary>
    /// Filled by Sidebar for every section entry; Show looks sections up here, so asking for a
    /// section that Sidebar never added throws.
    /// </summary>
    readonly Dictionary<Section, ListBoxItem> _navItems = [];
    /// <summary>
    /// Holds a note for every section, but only the four transfer sub-entries place theirs in the
    /// row, and Refresh writes only those four.
    /// </summary>
    readonly Dictionary<Section, TextBlock> _counts = [];
    readonly Button _status = new() { HorizontalContentAlignment = HorizontalAlignment.Left };
    readonly Button _send;
    /// <summary>
    /// Rebuilt on each Refresh while the core has failed, is restarting or is being started;
    /// collapsed otherwise.
    /// </summary>
    readonly Border _coreBanner = new()
    {
        Visibility = Visibility.Collapsed,
        Padding = new Thickness(16, 10, 16, 10),
        Margin = new Thickness(8, 0, 8, 8),
        CornerRadius = new CornerRadius(6)
    };
    internal CompactTitleBar TitleBar { get; }

    internal Section Shown { get; private set; }
    DevicesPage? _devices;
    TransfersPage? _transfers;
    HistoryPage? _history;
    internal DevicesPage? DevicesPage => _devices;
    internal TransfersPage? TransfersPage => _transfers;
    internal Button SendButton => _send;
    internal Button StatusButton => _status;
    internal static MainWindow? Current => s_shared;

    public static void ShowSingle(Section? section = null)
    {
        // With no model set there is nothing to show, so the call is ignored.
        if (Model is not { } model) return;
        WindowClosing.ShowSingle(
            () => s_shared,
            () => s_shared = new MainWindow(model),
            window =>
            {
                // The section is applied on every call, so asking again for the open window with a
                // section switches its page.
                if (section is { } wanted) window.Show(wanted);
                WindowHelpers.Present(window);
            });
    }

    internal MainWindow(BeamModel model)
    {
        _model = model;
        SetResourceReference(StyleProperty, typeof(Window));
        Title = "BrivaTia";
        Width = 980;
        Height = 600;
        MinWidth = 820;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 180 });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Sidebar runs before any call to Show, because it fills _navItems, which Show needs.
        grid.Children.Add(Sidebar());

        var body = new DockPanel();
        DockPanel.SetDock(_coreBanner.Id("Main.CoreBanner"), Dock.Top);
        body.Children.Add(_coreBanner);
        body.Children.Add(_page.Id("Main.Page"));
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        var addDevice = Command(T.Get("toolbar.addDevice"), "\uE710", AddDevice).Id("Toolbar.AddDevice");
        // _send is assigned here, before the title bar tuple below reads it; the menu is built
        // anew on each click.
        _send = Command(T.Get("toolbar.send"), "\uE724", () => SendMenu().IsOpen = true).Id("Toolbar.Send");
        _status.Id("Toolbar.Status").Click += (_, _) => DiagnosticsWindow.ShowSingle(_model);
        TitleBar = new CompactTitleBar(this, grid, Menus(),
            [(addDevice, T.Get("toolbar.addDevice"), AddDevice),
             (_send, T.Get("toolbar.send"), () => SendMenu().IsOpen = true)], _status);
        // These bindings give the real shortcuts; the gesture text on menu items is only display.
        InputBindings.Add(new KeyBinding(new Command(AddDevice), Key.N, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => ChooseAndSend(false)), Key.O, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => Show(Section.Devices)), Key.D1, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => Show(Section.Transfers)), Key.D2, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => SettingsWindow.ShowSingle()), Key.OemComma, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => WindowClosing.CloseSafely(this)), Key.W, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => Website.Open(Website.Page.Help)), Key.F1, ModifierKeys.None));

        _model.Changed += Refresh;
        Closed += (_, _) =>
        {
            _model.Changed -= Refresh;
            _devices?.Detach();
            _transfers?.Detach();
            _history?.Detach();
            // The reference check keeps a newer window's entry if s_shared has already been
            // replaced.
            if (ReferenceEquals(s_shared, this)) s_shared = null;
            // Closing the main window quits the app unless it is set to keep running or is already quitting.
            if (!Preferences.Shared.KeepRunning && !WindowClosing.Quitting && QuitWhenClosed) App.Quit();
        };
        // Selecting the Devices entry raises SelectionChanged, which creates and shows the Devices
        // page; Refresh then fills counts, status and banner for the first time.
        Show(Section.Devices);
        Refresh();
    }

    /// <summary>
    /// The visible content is a panel of glyph and text, so the title is also set as the automation
    /// name for screen readers.
    /// </summary>
    static Button Command(string title, string glyph, Action action)
    {
        var text = new StackPanel { Orientation = Orientation.Horizontal };
        text.Children.Add(new TextBlock { Text = glyph, Style = Ui.IconStyle, FontSize = 14, Margin = new Thickness(0, 0, 8, 0) });
        text.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = text, Padding = new Thickness(10, 0, 12, 0) };
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => action();
        return button;
    }

    Menu Menus()
    {
        var bar = new Menu { Padding = new Thickness(2, 2, 2, 0) };
        var file = new MenuItem { Header = T.Get("menu.file") };
        file.Items.Add(Item(T.Get("toolbar.addDevice"), AddDevice, "Ctrl+N"));
        file.Items.Add(Item(T.Get("send.chooseFiles"), () => ChooseAndSend(false), "Ctrl+O"));
        file.Items.Add(Item(T.Get("send.chooseFolder"), () => ChooseAndSend(true)));
        file.Items.Add(Item(T.Get("guest.menu"), () => PairingFlow.Shared?.SendToGuest(this)));
        file.Items.Add(Item(T.Get("guest.join"), () => PairingFlow.Shared?.JoinAsGuest(this)));
        file.Items.Add(new Separator());
        file.Items.Add(Item(T.Get("menu.settings"), () => SettingsWindow.ShowSingle(), "Ctrl+,"));
        file.Items.Add(new Separator());
        file.Items.Add(Item(T.Get("common.close"), () => WindowClosing.CloseSafely(this), "Ctrl+W"));
        // Quit asks the same way the tray menu does.
        file.Items.Add(Item(T.Get("tray.quit"), () => TrayIcon.AskQuit(_model)));
        bar.Items.Add(file);
        var help = new MenuItem { Header = T.Get("about.help") };
        // A hidden placeholder gives Help a child item, so WPF treats it as a submenu and raises
        // SubmenuOpened, where the real items are filled in.
        help.Items.Add(new Separator { Visibility = Visibility.Collapsed });
        // SubmenuOpened and SubmenuClosed bubble up from nested items, so only events raised by
        // Help itself are acted on.
        help.SubmenuOpened += (_, e) => { if (ReferenceEquals(e.OriginalSource, help)) FillHelp(help.Items); };
        help.SubmenuClosed += (_, e) => { if (ReferenceEquals(e.OriginalSource, help)) CompactTitleBar.Flatten(help); };
        bar.Items.Add(help);
        return bar;
    }

    /// <summary>
    /// Snapshots the current items, appends a fresh set, then removes the snapshot, so the list is
    /// rebuilt each time it opens and never becomes empty in between. Update state is read now, so
    /// the entry naming a waiting version appears only while one is available.
    /// </summary>
    internal static void FillHelp(ItemCollection items)
    {
        var added = items.Cast<object>().ToList();
        items.Add(Item(T.Get("menu.help"), () => Website.Open(Website.Page.Help), "F1"));
        items.Add(Item(T.Get("about.whatsNew"), () => Website.Open(Website.Page.WhatsNew)));
        items.Add(Item(T.Get("About_WelcomeGuide"), () => WelcomeWindow.ShowSingle()));
        items.Add(Item(T.Get("menu.suggest"), DirectApp.SuggestFeature));
        items.Add(Item(T.Get("diagnostics.open"), () => DiagnosticsWindow.ShowSingle(Model!)));
        items.Add(new Separator());
        var updates = DirectApp.Updates;
        if (updates?.Available is { } waiting)
            items.Add(Item(T.Format("update.menu", UpdateNotifier.Format(waiting.Version)), updates.Show));
        items.Add(Item(T.Get("menu.checkUpdates"), () => updates?.CheckFromMenu()));
        items.Add(Item(T.Get("menu.about"), () => AboutWindow.ShowSingle()));
        foreach (var item in added) items.Remove(item);
    }

    /// <summary>
    /// A null gesture becomes an empty string, so no shortcut text is shown.
    /// </summary>
    static MenuItem Item(string title, Action action, string? gesture = null)
    {
        var item = new MenuItem { Header = title, InputGestureText = gesture ?? "" };
        item.Click += (_, _) => action();
        return item;
    }

    internal ContextMenu SendMenu()
    {
        // A new menu on every call, placed below the Send button.
        var menu = new ContextMenu { PlacementTarget = _send, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(Item(T.Get("send.chooseFiles"), () => ChooseAndSend(false)));
        menu.Items.Add(Item(T.Get("send.chooseFolder"), () => ChooseAndSend(true)));
        return menu;
    }

    internal void ChooseAndSend(bool folder = false)
    {
        var paths = FilePicker.Choose(this, folder);
        // A null or empty result means the picker was cancelled, and nothing is sent.
        if (paths is null || paths.Count == 0) return;
        SendTo.Open(_model, paths, _send);
    }

    internal void AddDevice() => PairingFlow.Shared?.AddDevice(this);

    FrameworkElement Sidebar()
    {
        var stack = new DockPanel { Margin = new Thickness(8, 4, 8, 8) };
        // Adds one selectable sidebar row tagged with its section. Devices, Transfers and History
        // get no count note in the row; Attention's note uses the critical brush so a non-zero
        // count stands out.
        void Add(Section section, string? glyph, string title, double indent)
        {
            var note = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            note.SetResourceReference(TextBlock.ForegroundProperty,
                section == Section.Attention ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
            var item = new ListBoxItem
            {
                Content = NavLine(glyph, title, section is Section.Devices or Section.Transfers or Section.History ? null : note, indent),
                Tag = section
            };
            item.SetResourceReference(StyleProperty, "NavItem");
            AutomationProperties.SetName(item, title);
            _navItems[section] = item.Id("Nav." + section);
            _counts[section] = note;
            _nav.Items.Add(item);
        }
        // Settings is a choice you open from here, not a page to switch to — kept apart so it can start a window.
        var settings = new ListBoxItem
        {
            Content = NavLine("\uE713", T.Get("nav.settings"), null)
        }.Id("Nav.Settings");
        settings.SetResourceReference(StyleProperty, "NavItem");
        // Marking the click handled keeps the list from acting on it as a selection click.
        settings.PreviewMouseLeftButtonUp += (_, e) => { e.Handled = true; SettingsWindow.ShowSingle(); };
        settings.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Space) SettingsWindow.ShowSingle(); };
        AutomationProperties.SetName(settings, T.Get("nav.settings"));
        // Settings sits in its own list so it never takes part in _nav's page selection and can
        // open a separate window instead.
        var bottom = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        bottom.Items.Add(settings);
        // Any selection that still happens, such as by keyboard, is cleared at once so Settings
        // never stays highlighted.
        bottom.SelectionChanged += (_, _) => bottom.SelectedIndex = -1;
        DockPanel.SetDock(bottom.Id("Main.SidebarSettings"), Dock.Bottom);
        // The bottom list is added before _nav because the DockPanel fills its remaining space
        // with the last child, which must be the section list.
        stack.Children.Add(bottom);

        Add(Section.Devices, "\uE977", T.Get("nav.devices"), 0);
        Add(Section.Transfers, "\uE8AB", T.Get("nav.transfers"), 0);
        // The indent of 28 places the transfer filters under the Transfers entry; the order of the
        // Add calls is the order shown.
        Add(Section.Active, null, T.Get("transfers.active"), 28);
        Add(Section.Queued, null, T.Get("transfers.queued"), 28);
        Add(Section.Completed, null, T.Get("transfers.completed"), 28);
        Add(Section.Attention, null, T.Get("transfers.attention"), 28);
        Add(Section.History, "\uE81C", T.Get("history.title"), 0);
        _nav.SelectionChanged += (_, _) =>
        {
            if (_nav.SelectedItem is ListBoxItem { Tag: Section section }) ShowPage(section);
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(_nav, ScrollBarVisibility.Disabled);
        stack.Children.Add(_nav.Id("Main.Sidebar"));
        return stack;
    }

    static FrameworkElement NavLine(string? glyph, string title, TextBlock? count, double indent = 0)
    {
        // Children are added count first (docked right), then icon (docked left), then the title,
        // which as the last child takes the remaining width.
        var row = new DockPanel { Margin = new Thickness(indent, 0, 0, 0), LastChildFill = true };
        if (count is not null)
        {
            DockPanel.SetDock(count, Dock.Right);
            row.Children.Add(count);
        }
        if (glyph is not null)
        {
            var icon = new TextBlock { Text = glyph, Style = Ui.IconStyle, FontSize = 16, Margin = new Thickness(0, 0, 12, 0) };
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
        }
        row.Children.Add(new TextBlock { Text = title, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Selecting an item that is already selected raises no SelectionChanged, so ShowPage runs only
    /// when the section actually changes.
    /// </summary>
    public void Show(Section section) => _nav.SelectedItem = _navItems[section];

    void ShowPage(Section section)
    {
        Shown = section;
        // Each page is created once and kept, so switching back returns the same page with its
        // state.
        if (section == Section.History)
        {
            _history ??= new HistoryPage(_model.Service);
            _page.Content = _history;
            return;
        }
        if (section == Section.Devices)
        {
            _devices ??= new DevicesPage(_model, this);
            _page.Content = _devices;
            return;
        }
        _transfers ??= new TransfersPage(_model, this);
        // The Transfers entry itself falls to the default case and sets a null filter; for example
        // Section.Queued sets TransferList.Queued on the same shared page.
        _transfers.Filter = section switch
        {
            Section.Active => TransferList.Active,
            Section.Queued => TransferList.Queued,
            Section.Completed => TransferList.Completed,
            Section.Attention => TransferList.Attention,
            _ => null
        };
        _page.Content = _transfers;
    }

    void Refresh()
    {
        foreach (var (section, list) in new[] {
                    (Section.Active, TransferList.Active), (Section.Queued, TransferList.Queued),
                    (Section.Completed, TransferList.Completed), (Section.Attention, TransferList.Attention) })
        {
            var count = _model.Count(list);
            // A zero count shows nothing rather than "0"; for example three queued transfers show
            // "3" beside Queued.
            _counts[section].Text = count > 0 ? count.ToString(System.Globalization.CultureInfo.CurrentCulture) : "";
        }
        _status.Content = StatusLine();
        _status.ToolTip = T.Get("diagnostics.open");
        switch (_model.Service.State)
        {
            // Failed uses the critical background and Restarting the caution one; the error text
            // comes from CoreError when present, otherwise a generic message.
            case CoreState.Failed or CoreState.Restarting:
                _coreBanner.SetResourceReference(Border.BackgroundProperty,
                    _model.Service.State == CoreState.Failed ? "SystemFillColorCriticalBackgroundBrush" : "SystemFillColorCautionBackgroundBrush");
                var text = new TextBlock { Text = _model.Service.CoreError is { } e ? ErrorText.ForCore(e) : T.Get("error.core"),
                                           TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                var row = new DockPanel();
                // Buttons are offered only on failure. Each docks right in turn, so Retry ends up
                // rightmost, Open log to its left, and New identity, added only for the
                // "key_missing" error code, to the left of that.
                if (_model.Service.State == CoreState.Failed)
                {
                    var retry = new Button { Content = T.Get("transfer.retry"), Margin = new Thickness(12, 0, 0, 0) }.Id("Core.Retry");
                    retry.Click += async (_, _) => await BeamModel.Run(() => _model.Service.RestartAsync(), this);
                    DockPanel.SetDock(retry, Dock.Right);
                    row.Children.Add(retry);
                    var openLog = new Button { Content = T.Get("core.openLog"), Margin = new Thickness(12, 0, 0, 0) }.Id("Core.OpenLog");
                    openLog.Click += (_, _) => CoreLog.Open();
                    DockPanel.SetDock(openLog, Dock.Right);
                    row.Children.Add(openLog);
                    if (_model.Service.CoreError?.Code == "key_missing")
                    {
                        var reset = new Button { Content = T.Get("identity.new"), Margin = new Thickness(12, 0, 0, 0) }.Id("Core.NewIdentity");
                        reset.Click += (_, _) => IdentityReset.StartNewAsync(_model, this);
                        DockPanel.SetDock(reset, Dock.Right);
                        row.Children.Add(reset);
                    }
                }
                // The text is added last so it fills the space left of the buttons and wraps
                // there.
                row.Children.Add(text);
                _coreBanner.Child = row;
                _coreBanner.Visibility = Visibility.Visible;
                break;
            // The when clause covers both Stopped and Starting, so a stopped or starting core
            // shows the notice only after a start was requested.
            case CoreState.Stopped or CoreState.Starting when _model.StartRequested:
                _coreBanner.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
                var notice = new StackPanel();
                notice.Children.Add(new TextBlock
                {
                    Text = T.Get(_model.KeyStoreWaiting ? "core.keyStoreWaiting" : "core.starting"),
                    TextWrapping = TextWrapping.Wrap
                });
                // While the key store is waiting, the notice gets a second, smaller hint line.
                if (_model.KeyStoreWaiting)
                    notice.Children.Add(SettingsKit.Secondary(T.Get("core.keyStoreWaiting.hint"), 0, 2));
                _coreBanner.Child = notice;
                _coreBanner.Visibility = Visibility.Visible;
                break;
            default:
                _coreBanner.Visibility = Visibility.Collapsed;
                break;
        }
    }

    FrameworkElement StatusLine()
    {
        // Each flag counts as false when Status is null, so a missing status shows the off state.
        var internetUp = _model.Status?.InternetReachable == true;
        var discovery = _model.Status?.DiscoveryAnnouncing == true;
        var lookingOn = _model.Status?.DiscoveryBrowsing == true;
        // The icon is lit when the internet is reachable or the device is announcing itself; only
        // browsing leaves it dim.
        var up = internetUp || discovery;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new TextBlock
        {
            Text = up ? "\uE91F" : "\uEA3A",
            Style = Ui.IconStyle,
            FontSize = 10,
            Margin = new Thickness(0, 0, 8, 0)
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, up ? "SystemFillColorSuccessBrush" : "TextFillColorTertiaryBrush");
        row.Children.Add(icon);
        // The label takes the first true case: internet, then local, then looking, then off. For
        // example internet false, announcing false and browsing true gives a dim icon with the
        // looking text.
        row.Children.Add(new TextBlock
        {
            Text = T.Get(internetUp ? "status.toolbar.internet"
                       : discovery ? "status.toolbar.local"
                       : lookingOn ? "status.toolbar.looking" : "status.toolbar.off"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        return row;
    }

    /// <summary>
    /// When false, closing the main window never quits the app, whatever the other settings are.
    /// </summary>
    internal static bool QuitWhenClosed { get; set; } = true;

    internal void ShowDevice(string deviceId)
    {
        // Show runs first because selecting Devices creates the page through SelectionChanged;
        // _devices can stay null only if no page was ever created.
        Show(Section.Devices);
        _devices?.Select(deviceId);
    }
}
