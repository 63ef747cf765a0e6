/*
 * Builds the main window in code: a sidebar of sections and per-list transfer counts sits beside a
 * content area with a toolbar holding the add-device and send controls and a status line. One
 * shared instance is kept in a static field, created on first request and cleared when the window
 * closes. The window listens to the view model's property changes and requests, swapping the
 * content page when the section changes and toggling commands when readiness or send-ability
 * changes. Sidebar selection writes back to the model's section, and a flag suppresses that echo
 * while the window sets the selection itself. Ctrl shortcuts are caught in the tunneling phase,
 * before child controls see the keys.
 */
namespace BrivaTia.Views {
using Avalonia.Automation;
using Avalonia.Controls.Documents;
using BrivaTia.Foundation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BrivaTia.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Text.Json;
using BelsaRel.SettingsKit;
using BrivaTia.Pairing;
using BrivaTia.Text;
using BrivaTia.Guests;
using BrivaTia.Client;
using BrivaTia.Client.Resources;

public sealed class MainWindow : Window {
    /// <summary>
    /// The single shared window; ShowSingle sets it and the Closed handler resets it to null, so
    /// the next ShowSingle builds a fresh window.
    /// </summary>
    static MainWindow? s_shared;
    readonly MainViewModel _model;
    readonly ListBox _nav = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    readonly ListBox _settingsNav = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    readonly ContentControl _content = new() { Focusable = false };
    readonly Dictionary<Section, Control> _pages = new();
    readonly Button _addDevice;
    readonly Button _send;
    readonly TextBlock _status;
    CoreStatePage? _corePage;
    readonly SettingsHost _host;
    /// <summary>
    /// True while ShowSection sets the nav selection itself, so the SelectionChanged handler does
    /// not write the same section back to the model.
    /// </summary>
    bool _selecting;
    /// <summary>
    /// The device-sending menu items (files, folder, clipboard), filled by BuildSendButton and
    /// enabled only when the model reports CanSend.
    /// </summary>
    Avalonia.Controls.MenuItem[] _toDevices = System.Array.Empty<Avalonia.Controls.MenuItem>();
    public BelsaRel.SettingsKit.SettingsHost SettingsHost => _host;
    /// <summary>
    /// Builds settings pages from the model and opens them in the host, defaulting to the "general"
    /// section when none is given.
    /// </summary>
    public BelsaRel.SettingsKit.SettingsView OpenSettings(string? section = null, Avalonia.Controls.Control? opener = null) =>
        _host.Open(new SettingsPages(_model).Config(), section ?? "general", opener);
    /// <summary>
    /// Shows or creates the shared window first, so settings open inside it.
    /// </summary>
    public static void ShowSettings(MainViewModel model, string? section = null) { ShowSingle(model); s_shared?.OpenSettings(section); }
    /// <summary>
    /// Consulted on Closing; returning true cancels the close.
    /// </summary>
    public static System.Func<MainWindow, WindowClosingEventArgs, bool>? CloseHandler { get; set; }
    public static System.Action? QuitRequested { get; set; }
    public static MainWindow? Shared => s_shared;
    /// <summary>
    /// True only when a shared window exists and is visible, so a hidden window that has not closed
    /// counts as not open.
    /// </summary>
    public static bool IsOpen => s_shared is { IsVisible: true };
    /// <summary>
    /// Reuses a live window if there is one, otherwise constructs it; either way the window is
    /// presented.
    /// </summary>
    public static void ShowSingle(MainViewModel model) { s_shared ??= new MainWindow(model); Ui.Present(s_shared); }

    public MainWindow(MainViewModel model) {
        _model = model;
        Ui.Prepare(this);
        Title = "BrivaTia";
        Width = 980;
        Height = 600;
        MinWidth = 820;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        this.Brush(BackgroundProperty, "SidebarBackgroundBrush");
        // The width is measured from the localized titles before the grid is built, so the first
        // column is fixed in pixels and the content takes the rest.
        double sidebar = SidebarWidth();
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions($"{sidebar},*") };
        layout.Children.Add(BuildSidebar());
        _send = BuildSendButton();
        _status = Ui.Secondary("", 0, 0);
        _status.VerticalAlignment = VerticalAlignment.Center;
        var toolbar = new DockPanel();
        DockPanel.SetDock(_status, Dock.Right);
        toolbar.Children.Add(_status);
        _addDevice = Ui.Button(BrivaTia.Client.Resources.Strings.Get("toolbar.addDevice"), model.AddDevice, "\uF10A");
        toolbar.Children.Add(Ui.Buttons(_addDevice, _send));
        var toolbarCard = new Border { Child = toolbar, Padding = new Thickness(16, 8, 16, 8), BorderThickness = new Thickness(0, 0, 0, 1) };
        toolbarCard.Brush(Border.BorderBrushProperty, "DividerStrokeColorDefaultBrush");
        var content = new DockPanel();
        DockPanel.SetDock(toolbarCard, Dock.Top);
        content.Children.Add(toolbarCard);
        content.Children.Add(_content);
        var contentCard = new Border { Child = content, CornerRadius = new CornerRadius(8, 0, 0, 0), BorderThickness = new Thickness(1, 1, 0, 0), ClipToBounds = true };
        contentCard.Brush(Border.BackgroundProperty, "WindowBackgroundBrush");
        contentCard.Brush(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        Grid.SetColumn(contentCard, 1);
        layout.Children.Add(contentCard);
        // The whole layout is wrapped in a SettingsHost, which OpenSettings uses to show settings
        // within this window.
        Content = _host = new SettingsHost(layout);
        _model.PropertyChanged += OnModelChanged;
        _model.AddDeviceRequested += AddDevice;
        _model.SendRequested += OnSendRequested;
        // Unsubscribing on close detaches the window from the model, which may outlive it;
        // clearing s_shared lets ShowSingle create a new window later.
        Closed += (_, _) => {
            _model.PropertyChanged -= OnModelChanged;
            _model.AddDeviceRequested -= AddDevice;
            _model.SendRequested -= OnSendRequested;
            if (s_shared == this) s_shared = null;
        };
        // Closing is cancelled only when a handler is set and returns true; with no handler the
        // window closes normally.
        Closing += (_, e) => { if (CloseHandler?.Invoke(this, e) == true) e.Cancel = true; };
        // Tunnel routing runs shortcuts before focused child controls handle the keys; events
        // already marked handled are skipped.
        AddHandler(KeyDownEvent, OnShortcut, RoutingStrategies.Tunnel, handledEventsToo: false);
        // Initial sync with the model's current state, since later updates arrive only through
        // change events.
        UpdateCommands();
        ShowSection();
    }

    public Control? CurrentPage => _content.Content as Control;
    public Button AddDeviceButton => _addDevice;
    public Button SendButton => _send;
    public MenuFlyout SendMenu { get; private set; } = null!;

    /// <summary>
    /// Pairing runs only if a shared pairing flow exists; otherwise the request is ignored.
    /// </summary>
    void AddDevice() => BrivaTia.Pairing.PairingFlow.Shared?.AddDevice(this);

    void OnSendRequested(bool folder) => SendTo.ChooseAndOpenAsync(_model, this, _send, folder);

    // Grows to show the longest section title.
    double SidebarWidth() {
        // Each title is measured at font size 14 with unlimited space; list titles get "  000"
        // appended to leave room for a three-digit count.
        double widest = new[] { BrivaTia.Client.Resources.Strings.Get("nav.devices"), BrivaTia.Client.Resources.Strings.Get("nav.transfers"), BrivaTia.Client.Resources.Strings.Get("nav.settings"), BrivaTia.Client.Resources.Strings.Get("history.title") }
            .Concat(_model.Transfers.Lists.Select(list => list.Title + "  000"))
            .Max(title => { var text = new TextBlock { Text = title, FontSize = 14 }; text.Measure(Size.Infinity); return text.DesiredSize.Width; });
        // Adds fixed room for indent, padding, scrollbar reserve and margin: a 100-pixel widest
        // title gives ceil(48+100+12+24+8) = 192, raised to the 200 minimum.
        return Math.Max(200, Math.Ceiling(48 + widest + 12 + 24 + 8));
    }

    Control BuildSidebar() {
        _nav.Items.Add(Ui.NavItem(Ui.NavLine("\uF35A", BrivaTia.Client.Resources.Strings.Get("nav.devices")), Section.Devices, BrivaTia.Client.Resources.Strings.Get("nav.devices")));
        _nav.Items.Add(Ui.NavItem(Ui.NavLine("\uF18E", BrivaTia.Client.Resources.Strings.Get("nav.transfers")), Section.Transfers, BrivaTia.Client.Resources.Strings.Get("nav.transfers")));
        // One entry per transfer list, placed between Transfers and History.
        foreach (var list in _model.Transfers.Lists) _nav.Items.Add(ListItem(list));
        _nav.Items.Add(Ui.NavItem(Ui.NavLine("\uF47F", BrivaTia.Client.Resources.Strings.Get("history.title")), Section.History, BrivaTia.Client.Resources.Strings.Get("history.title")));
        // Only items tagged with a Section change the model; the model's change event then drives
        // ShowSection.
        _nav.SelectionChanged += (_, _) => { if (_selecting) return; if (_nav.SelectedItem is ListBoxItem { Tag: Section s }) _model.Section = s; };
        ScrollViewer.SetHorizontalScrollBarVisibility(_nav, ScrollBarVisibility.Disabled);
        // Reserve the scrollbar's width even when it is not shown.
        _nav.Padding = new Thickness(0, 0, 24, 0);
        AutomationProperties.SetName(_nav, "BrivaTia");
        _settingsNav.Items.Add(Ui.NavItem(Ui.NavLine("\uF6AA", BrivaTia.Client.Resources.Strings.Get("nav.settings")), "settings", BrivaTia.Client.Resources.Strings.Get("nav.settings")));
        _settingsNav.Padding = new Thickness(0, 0, 24, 0);
        ScrollViewer.SetVerticalScrollBarVisibility(_settingsNav, ScrollBarVisibility.Disabled);
        // The settings entry acts as a button: its selection is cleared at once so it can be
        // chosen again, and the resulting second SelectionChanged returns at the null check.
        _settingsNav.SelectionChanged += (_, _) => {
            if (_settingsNav.SelectedItem == null) return;
            _settingsNav.SelectedItem = null;
            OpenSettings(null, _nav);
        };
        var narrow = new DockPanel { Margin = new Thickness(8, 8, 8, 8) };
        // Docking settings at the bottom before adding _nav lets the nav list fill the remaining
        // height.
        DockPanel.SetDock(_settingsNav, Dock.Bottom);
        narrow.Children.Add(_settingsNav);
        narrow.Children.Add(_nav);
        return narrow;
    }

    /// <summary>
    /// Builds a sidebar entry with the list's title and its count on the right, indented to line up
    /// under the section labels.
    /// </summary>
    static ListBoxItem ListItem(TransferListViewModel list) {
        var count = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        Ui.Tabular(count);
        var title = new TextBlock { Text = list.Title, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var line = new DockPanel { Margin = new Thickness(28, 0, 0, 0) };
        DockPanel.SetDock(count, Dock.Right);
        line.Children.Add(count);
        line.Children.Add(title);

        var item = Ui.NavItem(line, MainViewModel.SectionOf(list.Kind), list.Title);
        // The callback, tied to the list's Count through BeamUi.Follow, sets the count text and
        // the accessible name; the needs-attention list turns critical-coloured only when its
        // count is above zero.
        BeamUi.Follow(count, list, nameof(TransferListViewModel.Count), () => {
            count.Text = Ui.N(list.Count);
            count.Brush(TextBlock.ForegroundProperty, list.Kind == TransferList.NeedsAttention && list.Count > 0 ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
            AutomationProperties.SetName(item, $"{list.Title}, {Ui.N(list.Count)}");
        });
        return item;
    }

    Button BuildSendButton() {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(Ui.Icon("\uF1A5"));
        content.Children.Add(new TextBlock { Text = BrivaTia.Client.Resources.Strings.Get("toolbar.send"), VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(Ui.Icon("\uF2A4", 12));
        var button = new Button { Content = content, MinWidth = 80 };
        AutomationProperties.SetName(button, BrivaTia.Client.Resources.Strings.Get("toolbar.send"));

        var flyout = new MenuFlyout();
        // The Ctrl+O gesture is only displayed here; OnShortcut performs the same files send.
        var files = new MenuItem { Header = BrivaTia.Client.Resources.Strings.Get("send.chooseFiles"), InputGesture = new KeyGesture(Key.O, KeyModifiers.Control) };
        files.Click += (_, _) => _model.Send(false);
        var folder = new MenuItem { Header = BrivaTia.Client.Resources.Strings.Get("send.chooseFolder") };
        folder.Click += (_, _) => _model.Send(true);
        var clipboard = new MenuItem { Header = BrivaTia.Client.Resources.Strings.Get("text.sendClipboard") };
        AutomationProperties.SetAutomationId(clipboard, "menuSendClipboard");
        // A target device is passed only on the Devices section with a device selected, otherwise
        // null; the send is started without awaiting and is skipped when CanSend is false.
        clipboard.Click += (_, e) => { var target = _model.Section == Section.Devices ? _model.Devices.SelectedDevice?.Id : null; if (_model.CanSend) _ = TextFeature.SendClipboardAsync(_model, this, e, target); };
        var guest = new MenuItem { Header = BrivaTia.Client.Resources.Strings.Get("guest.menu") };
        AutomationProperties.SetAutomationId(guest, "menuSendToGuest");
        guest.Click += (_, _) => GuestFlow.Shared?.SendToGuest(this);
        var join = new MenuItem { Header = BrivaTia.Client.Resources.Strings.Get("guest.join") };
        AutomationProperties.SetAutomationId(join, "menuJoinAsGuest");
        join.Click += (_, _) => GuestFlow.Shared?.JoinAsGuest(this);
        flyout.Items.Add(files);
        flyout.Items.Add(folder);
        flyout.Items.Add(new Separator());
        flyout.Items.Add(clipboard);
        flyout.Items.Add(new Separator());
        flyout.Items.Add(guest);
        flyout.Items.Add(join);
        // Only these three items depend on CanSend; the guest items stay enabled regardless.
        _toDevices = new[] { files, folder, clipboard };
        SendMenu = flyout;
        button.Flyout = BrivaTia.Foundation.MenuPlacement.DropDown(flyout, button);
        return button;
    }

    /// <summary>
    /// Add-device and send follow IsReady while the device items follow CanSend, so the send menu
    /// can open with its device items disabled.
    /// </summary>
    void UpdateCommands() {
        _addDevice.IsEnabled = _model.IsReady;
        _send.IsEnabled = _model.IsReady;
        foreach (var item in _toDevices) item.IsEnabled = _model.CanSend;
        _status.Text = _model.ThisComputerStatus;
        AutomationProperties.SetName(_status, _model.ThisComputerStatus);
    }

    void OnModelChanged(object? sender, PropertyChangedEventArgs e) {
        // Core and CoreError changes can flip readiness, so both the page and the commands
        // refresh; Section changes only swap the page.
        if (e.PropertyName == nameof(MainViewModel.Section)) ShowSection();
        else if (e.PropertyName == nameof(MainViewModel.Core) || e.PropertyName == nameof(MainViewModel.CoreError)) { ShowSection(); UpdateCommands(); }
        else if (e.PropertyName == nameof(MainViewModel.CanSend) || e.PropertyName == nameof(MainViewModel.ThisComputerStatus)) UpdateCommands();
    }

    void ShowSection() {
        var section = _model.Section;
        _selecting = true;
        // Selects the item whose tag matches; a section with no nav item leaves nothing selected.
        _nav.SelectedItem = _nav.Items.OfType<ListBoxItem>().FirstOrDefault(item => item.Tag is Section s && s == section);
        _selecting = false;
        // While the core is not ready, one lazily built status page replaces any section page and
        // is refreshed on each call.
        if (!_model.IsReady) {
            _corePage ??= new CoreStatePage(_model);
            _corePage.Update();
            _content.Content = _corePage;
            return;
        }
        // Each section's page is built once and reused, so its state persists when switching back;
        // any section not listed gets the needs-attention transfers page.
        if (!_pages.TryGetValue(section, out var page)) {
            page = section switch {
                Section.Devices => new DevicesPage(_model),
                Section.Transfers => new TransfersPage(_model, null),
                Section.Active => new TransfersPage(_model, TransferList.Active),
                Section.Queued => new TransfersPage(_model, TransferList.Queued),
                Section.Completed => new TransfersPage(_model, TransferList.Completed),
                Section.History => new HistoryView(_model),
                _ => new TransfersPage(_model, TransferList.NeedsAttention),
            };
            _pages[section] = page;
        }
        _content.Content = page;
    }

    void OnShortcut(object? sender, KeyEventArgs e) {
        // Matches exact Ctrl combinations only, so an extra modifier such as Shift yields no
        // action.
        var action = (e.Key, e.KeyModifiers) switch {
            (Key.D1, KeyModifiers.Control) => (Action)(() => _model.Section = Section.Devices),
            (Key.D2, KeyModifiers.Control) => () => _model.Section = Section.Transfers,
            (Key.N, KeyModifiers.Control) => _model.AddDevice,
            (Key.O, KeyModifiers.Control) => () => _model.Send(false),
            (Key.OemComma, KeyModifiers.Control) => () => OpenSettings(),
            (Key.Q, KeyModifiers.Control) => QuitRequested,
            _ => null,
        };
        // Unmatched keys pass on unhandled; a null QuitRequested likewise leaves Ctrl+Q unhandled.
        if (action == null) return;
        // The key is marked handled before the action runs, so child controls never receive it.
        e.Handled = true;
        action();
    }
}
}
