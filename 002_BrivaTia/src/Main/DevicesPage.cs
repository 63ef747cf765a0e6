using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;
using BrivaTia.Pairing;
using BrivaTia.Settings;
using BrivaTia.Text;

namespace BrivaTia.Main;

/// <summary>
/// The devices surface — one page in the main window's content area: a list on the left (this
/// computer, Needs your attention, Trusted devices, Nearby) and an area that follows the
/// selection on the right. It lives in the app process, no interop: the list is rebuilt from the
/// model at the moment of every need instead of being patched.
/// </summary>
public sealed class DevicesPage : Grid
{
    /// <summary>The selections this page knows: this computer, or a device's short id.</summary>
    internal sealed record Entry(string Kind, string Id);

    const string ThisComputer = "this";
    const string Trusted = "trusted";
    const string Nearby = "nearby";

    readonly BeamModel _model;
    readonly MainWindow _window;
    readonly ListBox _list = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    readonly ContentControl _detail = new() { Focusable = false };
    bool _filling;
    Entry? _shown;
    string _shownState = "";

    internal DevicesPage(BeamModel model, MainWindow window)
    {
        _model = model; _window = window;
        Margin = new Thickness(0, 4, 8, 8);
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        ColumnDefinitions.Add(new ColumnDefinition());
        var listPane = Pane(_list);
        Children.Add(listPane);
        var details = Pane(_detail);
        details.Margin = new Thickness(8, 0, 0, 0);
        SetColumn(details, 1);
        AutomationIds.Id(_detail, "Devices.Detail");
        Children.Add(details);
        // A name longer than the pane must not scroll sideways — it is cut at the right edge:
        // the title is in full on the detail page.
        ScrollViewer.SetHorizontalScrollBarVisibility(AutomationIds.Id(_list, "Devices.List"), ScrollBarVisibility.Disabled);
        // Selecting a row by hand forces a rebuild, even for the same entry, so the user always
        // gets a freshly built page.
        _list.SelectionChanged += (_, _) => { if (!_filling) ShowDetail(true); };
        _list.MouseRightButtonUp += OnContextMenu;
        _list.AllowDrop = true;
        // Files dropped on the list go through the send picker rather than to the row under the
        // pointer. Drops that carry no file paths are ignored.
        _list.Drop += (_, e) => { var paths = FilePicker.Dropped(e.Data); if (paths is not null) SendTo.Open(_model, paths, _list); };
        _model.Changed += Fill;
        _model.TransferChanged += OnTransfer;
        Fill();
    }

    /// <summary>
    /// Unsubscribes from the model. The model outlives the page, so a page that stays subscribed
    /// would keep rebuilding and stay in memory.
    /// </summary>
    internal void Detach()
    {
        _model.Changed -= Fill;
        _model.TransferChanged -= OnTransfer;
    }

    void OnTransfer(TransferInfo transfer)
    {
        // A transfer changes the detail's own state (the device's waiting count, the common
        // queue) without a topology change; the list is rebuilt from the snapshot on Changed.
        if (_shown?.Id == transfer.DeviceId) ShowDetail(false);
    }

    /// <summary>A pane with the card background, a border and rounded corners.</summary>
    internal static Border Pane(UIElement content)
    {
        var pane = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
        };
        pane.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        pane.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return pane;
    }

    /// <summary>The list — for tests that drive selection and the context menu directly.</summary>
    internal ListBox List => _list;

    /// <summary>The shown detail root — the same identity an open page comparison keeps.</summary>
    internal FrameworkElement? Detail => _detail.Content as FrameworkElement;

    /// <summary>Select an entry (this computer's row when its id is given as "this") and open its detail.</summary>
    internal void Select(string id)
    {
        foreach (var item in _list.Items.OfType<ListBoxItem>())
        {
            if (item.Tag is not Entry entry) continue;
            // Only the this-computer row matches "this" by kind, because its Entry id is the real
            // device id once the status is known.
            if (entry.Id == id || (id == ThisComputer && entry.Kind == ThisComputer))
            {
                _list.SelectedItem = item;
                return;
            }
        }
    }

    void Fill()
    {
        // Keep the selection by id across rebuilds: a transfer finishing or a wrapper answering
        // must not deselect the page.
        var keep = (_list.SelectedItem as ListBoxItem)?.Tag as Entry;
        // While _filling is set, SelectionChanged does not repaint. Clearing and refilling the
        // items would otherwise fire a detail rebuild per step, and the single ShowDetail below
        // runs once the list is final.
        _filling = true;
        try
        {
            _list.Items.Clear();
            ListHeader(T.Get("devices.thisComputer"));
            var status = _model.Status;
            ListRow(new Entry(ThisComputer, status?.DeviceId ?? ThisComputer), "\uE977",
                    status?.DeviceName ?? Environment.MachineName, null, null, 0);

            // Devices whose identity changed are listed on their own under Needs your attention.
            // They are kept out of the trusted section below, so each device appears once.
            var changed = _model.Devices.Where(BeamModel.IdentityChanged).ToList();
            if (changed.Count > 0)
            {
                ListHeader(T.Get("devices.attention"));
                foreach (var device in changed)
                    ListRow(new Entry(Trusted, device.DeviceId), "\uE7BA", device.DisplayName,
                            T.Get("device.identityChanged.badge"), null, 0, warning: true);
            }

            var rest = _model.Devices.Where(d => !BeamModel.IdentityChanged(d)).ToList();
            if (rest.Count > 0)
            {
                ListHeader(T.Get("devices.trusted"));
                foreach (var device in rest)
                {
                    var reach = Words.ReachOf(_model.Service, device);
                    // Counts only this device's transfers that are in the queued list. Running or
                    // finished transfers are not counted as waiting.
                    var waiting = _model.Transfers.Count(t => t.DeviceId == device.DeviceId && BeamModel.ListOf(t) == TransferList.Queued);
                    ListRow(new Entry(Trusted, device.DeviceId), Words.SystemGlyph(device.Os),
                            device.DisplayName, Words.Text(reach, device.DisplayName), reach, waiting);
                }
            }

            // The Nearby section is present only when LAN browsing is on. When browsing is off the
            // whole section is left out, not shown empty.
            if (_model.Status?.LanBrowse is true)
            {
                ListHeader(T.Get("devices.nearby"));
                var nearby = _model.Nearby;
                // The header alone looks like a section that is broken, not one that is empty.
                if (nearby.Count == 0)
                {
                    var none = new TextBlock { Text = T.Get("empty.nearby"), TextWrapping = TextWrapping.Wrap, FontSize = 12,
                                               Margin = new Thickness(12, 2, 12, 6) };
                    none.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                    _list.Items.Add(new ListBoxItem { Content = none, IsEnabled = false, Focusable = false });
                }
                foreach (var device in nearby) ListRow(new Entry(Nearby, device.ShortId), "\uE701", device.Name, null, null, 0);
            }

            // Restore the kept entry by kind and id. This computer's row matches by kind alone,
            // because its id falls back from the status device id to "this" until the status
            // arrives.
            var target = keep is null ? null : _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is Entry e && e.Kind == keep.Kind && (e.Id == keep.Id || e.Kind == ThisComputer));
            // If the kept entry is gone, as after unpairing, fall back to the first trusted
            // device, then to any selectable row. Header and empty-note rows carry no Entry tag
            // and are never chosen.
            target ??= _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is Entry e && e.Kind == Trusted);
            target ??= _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is Entry);
            _list.SelectedItem = target;
        }
        finally { _filling = false; }
        // The rows are the page's only content that changes on its own — they go to the automation tool.
        AutomationIds.Apply(_list);
        // Not forced: the detail is rebuilt only if the selected entry or its state string differs
        // from what is shown.
        ShowDetail(false);
    }

    void ListHeader(string text)
    {
        var header = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
                                     Margin = new Thickness(8, _list.Items.Count == 0 ? 4 : 14, 0, 4) };
        header.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        _list.Items.Add(new ListBoxItem { Content = header, IsEnabled = false, Focusable = false, Padding = new Thickness(0) });
    }

    void ListRow(Entry entry, string glyph, string name, string? status, Reach? reach, int waiting, bool warning = false)
    {
        // [glyph][label: reach mark + status]                    [count badge]
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var icon = new TextBlock { Text = glyph, Style = Ui.IconStyle, FontSize = 16,
                                   Margin = new Thickness(0, 0, 10, 0) };
        if (warning) icon.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        // The count is anchored at the right edge, vertically centred against the title's two lines:
        // a value must sit where no label pushes it (an option's value belongs at the right edge).
        if (waiting > 0)
        {
            var badge = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 0, 6, 1), Background = Palette.AmberTint,
                                     VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            var allWaiting = T.Count("device.waitingCount", waiting);
            // The value is the whole content, no unit: tooltip and accessible name carry the word.
            badge.Child = new TextBlock { Text = waiting.ToString(CultureInfo.CurrentCulture), FontSize = 11,
                                          Foreground = Palette.AmberText };
            AutomationProperties.SetName(badge, allWaiting);
            badge.ToolTip = allWaiting;
            DockPanel.SetDock(badge, Dock.Right);
            row.Children.Add(badge);
        }
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis });
        if (status is not null)
        {
            var second = new StackPanel { Orientation = Orientation.Horizontal };
            if (reach is not null) second.Children.Add(Mark(reach.Value));
            var statusText = new TextBlock { Text = status, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            statusText.SetResourceReference(TextBlock.ForegroundProperty, warning ? "SystemFillColorCautionBrush" : "TextFillColorSecondaryBrush");
            second.Children.Add(statusText);
            labels.Children.Add(second);
            // The reach explanation is a tooltip on the whole status line, so hovering either the
            // mark or the text shows it.
            if (reach is not null) second.ToolTip = Words.Help(reach.Value);
        }
        row.Children.Add(labels);

        var item = AutomationIds.Id(new ListBoxItem { Content = row, Tag = entry, Padding = new Thickness(8, 4, 8, 4) },
            entry.Kind switch
            {
                ThisComputer => "Devices.ThisComputer",
                Nearby => "Devices.Nearby." + entry.Id,
                _ => "Devices.Device." + entry.Id,
            });
        // The row's accessible name carries the status too, not only the device name.
        AutomationProperties.SetName(item, status is null ? name : name + ", " + status);
        _list.Items.Add(item);
    }

    /// <summary>
    /// How far up a device is, as a glyph with no letters: green when it answers now, gray when
    /// it does not, so the status line and the glyph say the same without a word.
    /// </summary>
    internal static TextBlock Mark(Reach reach)
    {
        // Only LocalDirect and InternetDirect count as up. Every other reach value draws the gray mark.
        var up = reach is Reach.LocalDirect or Reach.InternetDirect;
        var mark = new TextBlock
        {
            Text = up ? "\uE91F" : "\uF140",
            Style = Ui.IconStyle,
            FontSize = 9,
            Margin = new Thickness(0, 0, 6, 0),
        };
        mark.SetResourceReference(TextBlock.ForegroundProperty, up ? "SystemFillColorSuccessBrush" : "TextFillColorTertiaryBrush");
        // An empty name is passed so the reach text reads alone, without a device name inside it.
        AutomationProperties.SetName(mark, Words.Text(reach, ""));
        // The status line behind it must not appear as one combined name, so it carries no
        // automation name of its own and the mark says what it shows.
        return mark;
    }

    void OnContextMenu(object sender, MouseButtonEventArgs e)
    {
        // The row is found from the clicked element's container. Clicks on headers or on
        // non-trusted rows leave the default behaviour alone and open no menu.
        if (e.OriginalSource is not DependencyObject dependency ||
            ItemsControl.ContainerFromElement(_list, dependency) is not ListBoxItem item ||
            item.Tag is not Entry entry || entry.Kind != Trusted) return;
        // Selecting the row first makes the detail follow the row the menu acts on.
        _list.SelectedItem = item;
        var device = _model.Device(entry.Id);
        // The device can disappear between the list fill and the click. In that case no menu
        // opens.
        if (device is null) return;
        ContextMenuFor(device).IsOpen = true;
        e.Handled = true;
    }

    /// <summary>The right-click menu of a trusted device.</summary>
    internal ContextMenu ContextMenuFor(TrustedDevice device)
    {
        var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        var changed = BeamModel.IdentityChanged(device);
        // Sending is disabled for a changed identity, because it would go to an identity the user
        // has not confirmed.
        menu.Items.Add(MenuItem(T.Get("send.chooseFiles"), () => ChooseAndSend(device, folder: false), enabled: !changed));
        menu.Items.Add(MenuItem(T.Get("send.chooseFolder"), () => ChooseAndSend(device, folder: true), enabled: !changed));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(T.Get("device.rename"), () => Rename(device)));
        menu.Items.Add(MenuItem(T.Get("device.verify"), () => VerifyWindow.Open(_window, _model, device)));
        // Cancelling is enabled only while something is queued. The count is taken when the menu
        // is built.
        menu.Items.Add(MenuItem(T.Get("device.cancelWaiting"), () => CancelWaiting(device), enabled: Waiting(device).Count > 0));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(T.Get("device.remove"), () => Remove(device)));
        return menu;
    }

    static MenuItem MenuItem(string title, Action action, bool enabled = true)
    {
        var item = new MenuItem { Header = title, IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    void ShowDetail(bool force)
    {
        var entry = (_list.SelectedItem as ListBoxItem)?.Tag as Entry;
        // Repaint only when something the page shows changed: a refresh must not tear the
        // detail down while the user is reading it.
        var state = entry switch
        {
            { Kind: ThisComputer } => $"{_model.Status}",
            { Kind: Trusted } trusted when _model.Device(trusted.Id) is { } d =>
                $"{d}{_model.LastCheck(d.DeviceId)}{Words.ReachOf(_model.Service, d)}{Waiting(d).Count}{_model.Service.Connections.GetValueOrDefault(d.DeviceId)}{_model.ServiceDeployed}{_model.ServiceSwitchedOff}",
            { Kind: Nearby } nearby => $"{_model.Nearby.FirstOrDefault(n => n.ShortId == entry.Id)}",
            _ => "",
        };
        // Skip the rebuild when the entry and its state string both match what is on screen, so a
        // refresh does not drop focus or scroll position. A selection change passes force, so a
        // click always rebuilds.
        if (!force && entry == _shown && state == _shownState) return;
        _shown = entry; _shownState = state;
        _detail.Content = entry switch
        {
            { Kind: ThisComputer } => ThisComputerPage(),
            { Kind: Trusted } trusted when _model.Device(trusted.Id) is { } device => DevicePage(device),
            { Kind: Nearby } nearby when _model.Nearby.FirstOrDefault(n => n.ShortId == entry.Id) is { } n => NearbyPage(n),
            null when _model.Devices.Count == 0
                => Kit.Empty(T.Get("empty.devices.text"), T.Get("empty.devices.title"),
                             (T.Get("toolbar.addDevice"), _window.AddDevice)),
            _ => Kit.Empty(T.Get("empty.selection")),
        };
        AutomationIds.Apply(_detail);
    }

    /// <summary>A detail surface scrolls as a whole: small windows end inside every card.</summary>
    static ScrollViewer Scrolling(StackPanel content) => new()
    {
        Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false,
    };

    /// <summary>This computer's detail page: its name, its fingerprint, its address, invitations.</summary>
    FrameworkElement ThisComputerPage()
    {
        var status = _model.Status;
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        root.Children.Add(new TextBlock { Text = status?.DeviceName ?? Environment.MachineName, FontSize = 24,
                                          FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        var announcing = SettingsKit.Secondary(T.Get(status?.DiscoveryAnnouncing == true ? "status.toolbar.local" : "status.toolbar.off"));
        announcing.Margin = new Thickness(0, 4, 0, 16);
        root.Children.Add(announcing);
        // With no status yet, an empty fingerprint is shown and copied.
        var fingerprint = status?.Fingerprint ?? "";
        var rows = new List<UIElement>();
        // Full fingerprint: a person compares this one by reading it screen to screen.
        // Selectable: the fingerprint is the trust anchor — the user must be able to
        // read and copy it like every other value on this page.
        var fingerprintRow = SettingsKit.Row(T.Get("device.fingerprint"), null, Kit.CopyButton(() => fingerprint));
        ((StackPanel)fingerprintRow.Children[0]).Children.Add(AutomationIds.Id(Kit.Selectable(Words.Fingerprint(fingerprint), true, 12), "Device.ThisComputer.Fingerprint"));
        rows.Add(fingerprintRow);
        rows.Add(SettingsKit.Row(T.Get("invite.address"), string.Join(Environment.NewLine, status?.ListenAddresses ?? [])));
        root.Children.Add(SettingsKit.Card(rows.ToArray()));

        // Two routes to a trusted device: a manual invitation for the other device, or the
        // clipboard details that the other device offers or uses.
        var create = new Button { Content = T.Get("device.createInvitation") };
        create.Click += (_, _) => PairingFlow.Shared?.CreateInvitation(_window);
        var copy = AutomationIds.Id(new Button { Content = T.Get("connectionDetails.copy") }, "Device.CopyConnectionDetails");
        copy.Click += (_, _) => BeamModel.Run(async () => Put(await _model.Service.CreateConnectionDetailsAsync()), _window);
        var paste = AutomationIds.Id(new Button { Content = T.Get("connectionDetails.paste") }, "Device.PasteConnectionDetails");
        paste.Click += (_, _) => PasteDetails();
        var buttons = SettingsKit.Buttons(create, copy, paste);
        buttons.Margin = new Thickness(0, 16, 0, 0);
        root.Children.Add(buttons);
        return Scrolling(root);
    }

    internal static Action<string>? ClipboardForTests { get; set; }

    static void Put(string text)
    {
        // Tests can swap in a clipboard sink, so a real clipboard is never touched during a test
        // run.
        if (ClipboardForTests is { } set) { set(text); return; }
        try
        {
            Clipboard.SetText(text);
        }
        catch { }
    }

    void PasteDetails()
    {
        var text = TextPrompt.Ask(_window, T.Get("connectionDetails.paste"), "");
        // A cancelled prompt or empty text does nothing. Other text is trimmed before it is sent.
        if (string.IsNullOrEmpty(text)) return;
        // One call carries the whole trip: the service reads the details, pairs and returns the device id.
        BeamModel.Run(async () =>
        {
            var id = await _model.Service.ApplyConnectionDetailsAsync(text.Trim());
            // The device may not be in the model yet when the call returns, so the name falls back
            // to empty.
            var name = _model.Device(id)?.DisplayName ?? "";
            MessageDialog.Show(_window, T.Format("connectionDetails.applied", name), "BrivaTia",
                               MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
        }, _window);
    }

    /// <summary>The shared addresses of a device: each removable, one added, a check of this side's saved sequence.</summary>
    FrameworkElement AddressesCard(TrustedDevice device)
    {
        var rows = new List<UIElement>();
        // User-added addresses are listed first. Distinct drops an address present in both lists,
        // so it gets only one row and one remove button.
        foreach (var address in device.UserAddresses.Concat(device.Addresses).Distinct())
        {
            var remove = new Button { Content = T.Get("device.removeAddress") };
            remove.Click += (_, _) => BeamModel.Run(() => _model.Service.RemoveDeviceAddressAsync(device.DeviceId, address), _window, device.DisplayName);
            var row = SettingsKit.Row(address, null, remove);
            row.Children[0].SetValue(System.Windows.Documents.TextElement.FontFamilyProperty, new FontFamily("Cascadia Mono, Consolas"));
            rows.Add(row);
        }
        var add = AutomationIds.Id(new Button { Content = T.Get("device.addAddress") }, "Device.AddAddress");
        add.Click += (_, _) =>
        {
            var address = TextPrompt.Ask(_window, T.Get("device.addAddress"), "");
            if (!string.IsNullOrEmpty(address)) BeamModel.Run(() => _model.Service.AddDeviceAddressesAsync(device.DeviceId, [address.Trim()]), _window, device.DisplayName);
        };
        var check = AutomationIds.Id(new Button { Content = T.Get("device.check") }, "Device.Check");
        check.Click += (_, _) => BeamModel.Run(() => _model.Service.CheckDeviceAsync(device.DeviceId), _window, device.DisplayName);
        // The line shows the last check: success with its address, the error text, or plain
        // not-reachable when a failure carries no error. With no check yet, it shows the help
        // text.
        var last = _model.LastCheck(device.DeviceId) is { } answer
            ? answer.Ok ? T.Format("device.check.ok", answer.Address ?? "")
                        : answer.Error is { } error ? ErrorText.For(error, device.DisplayName)
                        : T.Get("status.notReachable")
            : null;
        rows.Add(SettingsKit.Row(last ?? T.Get("device.addresses.help"), null, SettingsKit.Buttons(add, check)));
        return SettingsKit.Card(rows.ToArray());
    }

    /// <summary>An announced device: the detail here is the preview's own — it ends in exactly one answer, pairing.</summary>
    FrameworkElement NearbyPage(NearbyDevice nearby)
    {
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        root.Children.Add(new TextBlock { Text = nearby.Name, FontSize = 24, FontWeight = FontWeights.SemiBold,
                                          TextTrimming = TextTrimming.CharacterEllipsis });
        var text = SettingsKit.Secondary(T.Get("add.nearby.text"));
        text.Margin = new Thickness(0, 4, 0, 16);
        root.Children.Add(text);
        var pair = new Button { Content = T.Get("device.pair"), HorizontalAlignment = HorizontalAlignment.Left };
        pair.SetResourceReference(StyleProperty, "AccentButtonStyle");
        pair.Click += (_, _) => PairingFlow.Shared?.PairNearby(_window, nearby);
        root.Children.Add(pair);
        return Scrolling(root);
    }

    FrameworkElement DevicePage(TrustedDevice device)
    {
        var changed = BeamModel.IdentityChanged(device);
        var reach = Words.ReachOf(_model.Service, device);
        var root = new StackPanel { Margin = new Thickness(24, 20, 24, 24) };
        var header = new DockPanel();
        var rename = new Button { Content = T.Get("device.rename"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        rename.Click += (_, _) => Rename(device);
        DockPanel.SetDock(rename, Dock.Right);
        header.Children.Add(rename);
        // A changed device keeps Rename but shows the badge in its title. The title is the only
        // place the list and the detail both mark the change.
        header.Children.Add(new TextBlock { Text = changed ? device.DisplayName + " (" + T.Get("device.identityChanged.badge") + ")" : device.DisplayName,
                                            FontSize = 24, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        root.Children.Add(header);
        if (!changed)
        {
            var state = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 16), ToolTip = Words.Help(reach) };
            state.Children.Add(Mark(reach));
            state.Children.Add(SettingsKit.Secondary(Words.Text(reach, device.DisplayName) + "  ·  " + T.Get("device.trusted")));
            root.Children.Add(state);
        }
        else root.Children.Add(new Border { Height = 16 });

        // The send area is the page's main object, prominent at the top. For a changed device it is
        // empty with a notice instead — sending needs exactly the identity the user has not confirmed.
        root.Children.Add(changed ? ChangedBanner(device) : SendArea(device, reach));
        // The text panel and the connect row appear only when sending is allowed.
        if (!changed) root.Children.Add(TextFeature.SendPanel(_model, device.DeviceId));
        // Connecting now sits below the send area.
        if (!changed) root.Children.Add(ConnectRow(device));

        // The waiting section: what is queued for this device.
        var waiting = Waiting(device);
        var verify = new Button { Content = T.Get("device.verify") };
        verify.Click += (_, _) => VerifyWindow.Open(_window, _model, device);
        var fingerprintRow = SettingsKit.Row(T.Get("device.fingerprint"), null, verify);
        ((StackPanel)fingerprintRow.Children[0]).Children.Add(AutomationIds.Id(Kit.Selectable(Words.ShortFingerprint(device.Fingerprint), true, 12), "Device.Fingerprint"));
        var show = new Button { Content = T.Get("device.showWaiting"), IsEnabled = waiting.Count > 0 };
        show.Click += (_, _) => _window.Show(Section.Queued);
        var queueCancel = new Button { Content = T.Get("device.cancelWaiting"), IsEnabled = waiting.Count > 0 };
        queueCancel.Click += (_, _) => CancelWaiting(device);

        // Receive behaviour and folder: the device's own setting, changeable without
        // unpairing.
        var policy = AutomationIds.Id(new ComboBox { MinWidth = 220, SelectedValuePath = "Tag" }, "Device.ReceivePolicy");
        foreach (var (word, value) in new[] { ("device.receivePolicy.default", ReceivePolicy.Default),
                                              ("device.receivePolicy.ask", ReceivePolicy.Ask),
                                              ("device.receivePolicy.auto", ReceivePolicy.Auto) })
            policy.Items.Add(new ComboBoxItem { Content = T.New(word), Tag = value });
        // Any policy other than Ask or Auto is shown as Default, so the combo box always has a
        // match.
        policy.SelectedValue = device.ReceivePolicy is ReceivePolicy.Ask or ReceivePolicy.Auto
            ? device.ReceivePolicy : ReceivePolicy.Default;
        // The accessible name says what the selected value ("Default"/"Ask"/"Always") is about.
        AutomationProperties.SetName(policy, T.New("device.receivePolicy"));
        policy.SelectionChanged += (_, _) =>
        {
            // The handler also fires when the initial value is set. Choosing the policy already
            // stored sends no call.
            if (policy.SelectedValue is not ReceivePolicy chosen || chosen == device.ReceivePolicy) return;
            BeamModel.Run(() => _model.Service.SetDeviceReceivePolicyAsync(device.DeviceId, chosen), _window, device.DisplayName);
        };
        // With no folder of its own, the device shows the default-folder wording. The tooltip is
        // null then, so no tooltip appears.
        var folder = SettingsKit.Secondary(device.ReceiveDir ?? T.New("device.receiveDir.default"));
        folder.TextTrimming = TextTrimming.CharacterEllipsis;
        folder.ToolTip = device.ReceiveDir;
        var change = AutomationIds.Id(new Button { Content = T.Get("common.change") }, "Device.ReceiveDirChange");
        change.Click += (_, _) =>
        {
            var chosen = FolderPicker.Choose(_window, device.ReceiveDir);
            if (chosen is not null) BeamModel.RunFolder(() => _model.Service.SetDeviceReceiveDirAsync(device.DeviceId, chosen), _window);
        };
        var useDefault = AutomationIds.Id(new Button { Content = T.New("device.receiveDir.useDefault") }, "Device.ReceiveDirDefault");
        // Use default is offered only while a folder of the device's own is set.
        useDefault.Visibility = device.ReceiveDir is null ? Visibility.Collapsed : Visibility.Visible;
        useDefault.Click += (_, _) => BeamModel.Run(() => _model.Service.SetDeviceReceiveDirAsync(device.DeviceId, null), _window, device.DisplayName);
        var folderRow = SettingsKit.Row(T.New("device.receiveDir"), null, SettingsKit.Buttons(useDefault, change));
        ((StackPanel)folderRow.Children[0]).Children.Add(folder);

        root.Children.Add(SettingsKit.Header(T.Get("device.details")));
        root.Children.Add(SettingsKit.Card(
            SettingsKit.Row(T.Get("device.os"), Words.System(device.Os)),
            fingerprintRow,
            SettingsKit.Row(T.Get("device.status"), changed ? T.Get("device.identityChanged.badge") : Words.Text(reach, device.DisplayName)),
            SettingsKit.Row(T.Get("device.lastConnected"), device.LastConnected is { } last ? Words.Date(last) : T.Get("device.never"),
                            null),
            SettingsKit.Row(T.Get("device.pairedOn"), device.PairedOn.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)),
            SettingsKit.Row(T.Get("device.waiting"), waiting.Count.ToString(CultureInfo.CurrentCulture), SettingsKit.Buttons(show, queueCancel)),
            SettingsKit.Row(T.New("device.receivePolicy"), null, policy),
            folderRow));

        // The device's stored addresses: what connecting falls back to, and the fallback added by hand.
        root.Children.Add(SettingsKit.Header(T.Get("device.addresses")));
        root.Children.Add(AddressesCard(device));

        // Two commands that mean two things: pairing again recovers trust in the same known
        // device; removing forgets it.
        var repair = new Button { Content = T.Get("device.pairAgain") };
        repair.Click += (_, _) => PairingFlow.Shared?.Repair(_window, device);
        var remove = new Button { Content = T.Get("device.remove") };
        remove.Click += (_, _) => Remove(device);
        var buttons = SettingsKit.Buttons(repair, remove);
        buttons.Margin = new Thickness(0, 16, 0, 0);
        root.Children.Add(buttons);
        return Scrolling(root);
    }

    /// <summary>Connect now, with the reason it is blocked, the time left, or the last error beside it.</summary>
    FrameworkElement ConnectRow(TrustedDevice device)
    {
        // The first reason that applies wins: unpairing needed, then service not deployed, then
        // service switched off. Any of them disables the button.
        var blocked = device.CanConnectNow == false ? T.Get("device.connect.pairAgain")
                    : !_model.ServiceDeployed ? T.Get("device.connect.unavailable")
                    : _model.ServiceSwitchedOff ? T.Get("device.connect.serviceOff")
                    : null;
        var enabled = blocked is null;
        _model.Service.Connections.TryGetValue(device.DeviceId, out var state);
        // While a connect is pending or running, the same button cancels it instead of starting
        // another one.
        var running = state?.State is ConnectState.Looking or ConnectState.Connecting;
        var now = AutomationIds.Id(new Button { Content = T.Get(running ? "common.cancel" : "device.connect"), IsEnabled = enabled,
                                                VerticalAlignment = VerticalAlignment.Top }, running ? "Device.CancelConnect" : "Device.Connect");
        // The help text shows, in order: the block reason, the time left, the last error (only
        // when idle), idle help, or connecting without a deadline.
        var help = SettingsKit.Secondary(blocked is not null ? blocked
                                                             : running && (state?.ExpiresAt) is { } expires ? ConnectLeft(expires)
                                                             : !running && state?.State == ConnectState.Failed && state.Error is { } error ? ErrorText.For(error, device.DisplayName)
                                                             : !running ? T.Get("device.connect.help")
                                                             : T.Get("state.connecting"));
        help.Margin = new Thickness(12, 0, 0, 0);
        help.VerticalAlignment = VerticalAlignment.Center;
        if (state?.State == ConnectState.Failed) help.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
        now.Click += (_, _) => { if (!running) Connect(device); else BeamModel.Run(() => _model.Service.CancelConnectAsync(device.DeviceId), _window, device.DisplayName); };
        // The countdown ticks only while the text is on screen. Loaded and Unloaded start and stop
        // it, so a page that is rebuilt or closed leaves no timer running.
        if (running && state?.ExpiresAt is { } deadline)
        {
            var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            clock.Tick += (_, _) =>
            {
                help.Text = ConnectLeft(deadline);
                // At the deadline the timer stops for good, shows the peer as not there, and
                // cancels the attempt. The cancel runs without an owner window.
                if (BeamTime.Now() >= deadline)
                {
                    clock.Stop();
                    help.Text = T.Format("error.code.peerNotThere", device.DisplayName);
                    BeamModel.Run(() => _model.Service.CancelConnectAsync(device.DeviceId), null, device.DisplayName);
                }
            };
            help.Loaded += (_, _) => clock.Start();
            help.Unloaded += (_, _) => clock.Stop();
        }
        var connect = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(now, Dock.Left);
        connect.Children.Add(now);
        connect.Children.Add(help);
        return connect;
    }

    /// <summary>The time left until the connect window closes, never below zero.</summary>
    internal static string ConnectLeft(long deadline)
    {
        // Clamped at zero, so a deadline already past shows 0 rather than a negative time. For
        // example, a deadline 5 before now gives 0.
        var left = Math.Max(0, deadline - BeamTime.Now());
        return T.Count("enter.window", left);
    }

    /// <summary>Connect now — after the pairing service notice when it was not accepted yet.</summary>
    Task Connect(TrustedDevice device)
    {
        // The service notice is shown only until it has been accepted, and only when a pairing
        // flow exists. Otherwise the connect runs straight away.
        if (Preferences.Shared.PairingServiceAccepted || PairingFlow.Shared is not { } flow) return Run();
        var dialog = flow.Window(_window);
        // The dialog closes before connecting, and the connect runs only from the accept callback.
        // Dismissing the notice leaves the device unconnected.
        dialog.ShowServiceNotice(() => { WindowClosing.CloseSafely(dialog); Run(); });
        return Task.CompletedTask;

        // The service is brought up first, so the connect call does not reach a service that is
        // not running.
        Task Run() => BeamModel.Run(async () => { await _model.UseServiceAsync(_window); await _model.Service.ConnectNowAsync(device.DeviceId); }, _window, device.DisplayName);
    }

    /// <summary>The send area that fills the page: files dropped on it or chosen from it go to the device.</summary>
    FrameworkElement SendArea(TrustedDevice device, Reach reach)
    {
        // Built on the same drop pattern as the strangers prompt, but as its main object: a dashed
        // border that turns amber while something drags over.
        var frame = new Rectangle { RadiusX = 12, RadiusY = 12, StrokeThickness = 1.5, StrokeDashArray = [4, 3] };
        frame.SetResourceReference(Shape.StrokeProperty, "TextFillColorTertiaryBrush");
        var fill = new Border { CornerRadius = new CornerRadius(12), Background = Brushes.Transparent };
        var hint = new TextBlock
        {
            Text = reach == Reach.NotReachable ? T.Format("send.dropQueued", device.DisplayName) : T.Format("send.drop", device.DisplayName),
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 380,
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        var files = new Button { Content = T.Get("send.chooseFiles") };
        files.Click += (_, _) => ChooseAndSend(device, folder: false);
        var folder = new Button { Content = T.Get("send.chooseFolder") };
        folder.Click += (_, _) => ChooseAndSend(device, folder: true);
        // Both choices side by side — never one behind the other: "Folder" hidden behind
        // "Files" stayed invisible to a keyboard user.
        var pick = SettingsKit.Buttons(files, folder);
        pick.HorizontalAlignment = HorizontalAlignment.Center;
        pick.Margin = new Thickness(0, 12, 0, 0);
        var content = new StackPanel { Margin = new Thickness(20, 24, 20, 24), VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(hint);
        content.Children.Add(pick);

        // The drop zone is its own single element with its own name.
        var zone = new Grid { AllowDrop = true, MinHeight = 140 };
        zone.Children.Add(fill);
        zone.Children.Add(frame);
        zone.Children.Add(content);
        // The same words in Narrator's mode: the sentence alone is a mouse instruction.
        var dropArea = AutomationIds.Id(zone, "Device.DropArea");
        // The zone's accessible name is the same hint sentence that is shown on screen.
        AutomationProperties.SetName(dropArea, hint.Text);
        void SetActive(bool on)
        {
            // Amber: the one state accent — the drop target is the magnetic thing now.
            fill.Background = on ? Palette.AmberTint : Brushes.Transparent;
            if (on) frame.Stroke = Palette.Amber;
            else frame.SetResourceReference(Shape.StrokeProperty, "TextFillColorTertiaryBrush");
        }
        // Highlights only for drags that carry files. Other drags leave the zone unchanged.
        zone.DragEnter += (_, e) => { if (FilePicker.Dropped(e.Data) is not null) SetActive(true); };
        zone.DragLeave += (_, _) => SetActive(false);
        async void Drop(object _, DragEventArgs e)
        {
            // The highlight is cleared before the check, so a rejected drop does not leave it lit.
            SetActive(false);
            var paths = FilePicker.Dropped(e.Data);
            if (paths is null) return;
            // Marked handled so the list's own drop handler does not also send the same files.
            e.Handled = true;
            await Send(device, paths);
        }
        zone.Drop += Drop;
        return zone;
    }

    /// <summary>What a device whose identity changed shows instead of sending: a notice, everything else disabled.</summary>
    FrameworkElement ChangedBanner(TrustedDevice device)
    {
        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock { Text = T.Format("trust.changed.title", device.DisplayName),
                                           FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = T.Get("trust.changed.text"),
                                           TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10) });
        stack.Children.Add(SettingsKit.Secondary(T.Get("trust.changed.saved") + ": " + Words.Fingerprint(device.Fingerprint)));
        if (device.Mismatch is { } seen)
        {
            // The candidate AutomationIds: the detail pages carry them, so a test can see why a
            // device shows as changed without reading the caption's wording.
            stack.Children.Add(AutomationIds.Id(SettingsKit.Secondary(T.Get("trust.changed.seen") + ": " + Words.Fingerprint(seen.Fingerprint)), "Device.SeenFingerprint"));
            // The seen address is shown only when there is one.
            if (seen.Address.Length > 0)
                stack.Children.Add(AutomationIds.Id(SettingsKit.Secondary(T.Get("trust.changed.address") + ": " + seen.Address), "Device.SeenAddress"));
        }
        var again = new Button { Content = T.Get("trust.changed.pairAgain") };
        again.Click += (_, _) => PairingFlow.Shared?.Repair(_window, device);
        var delete = new Button { Content = T.Get("device.remove") };
        delete.Click += (_, _) => Remove(device);
        var buttons = SettingsKit.Buttons(again, delete);
        buttons.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(buttons);
        var banner = new Border { Child = stack, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
        banner.SetResourceReference(Border.BackgroundProperty, "SystemFillColorCriticalBackgroundBrush");
        banner.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        AutomationProperties.SetName(banner, T.Format("trust.changed.title", device.DisplayName));
        return banner;
    }

    /// <summary>The transfers waiting in the queue for one device.</summary>
    List<TransferInfo> Waiting(TrustedDevice device) =>
        _model.Transfers.Where(t => t.DeviceId == device.DeviceId && BeamModel.ListOf(t) == TransferList.Queued).ToList();

    void ChooseAndSend(TrustedDevice device, bool folder)
    {
        var paths = FilePicker.Choose(_window, folder);
        // An empty or cancelled selection sends nothing.
        if (paths is { Count: > 0 }) _ = Send(device, paths);
    }

    internal Task Send(TrustedDevice device, IReadOnlyList<string> paths)
    {
        return BeamModel.Run(async () => await _model.Service.SendAsync(device.DeviceId, paths), _window, device.DisplayName);
    }

    void Rename(TrustedDevice device)
    {
        var name = TextPrompt.Ask(_window, T.Get("device.rename"), device.DisplayName);
        // A cancelled prompt returns null and leaves the name untouched.
        if (name is null) return;
        // A blank name after trimming is sent as null, not as an empty name.
        BeamModel.Run(() => _model.Service.RenameDeviceAsync(device.DeviceId, name.Trim().Length == 0 ? null : name.Trim()), _window, device.DisplayName);
    }

    /// <summary>Unpair behind a confirmation that names the consequence.</summary>
    void Remove(TrustedDevice device)
    {
        // Backed out, not chosen: a dismissed dialog must leave the pairing untouched.
        var answer = MessageDialog.Ask(_window, T.Format("device.remove.title", device.DisplayName), T.Get("device.remove.text"),
                                 MessageBoxImage.Warning, MessageBoxResult.Cancel,
                                 (T.Get("device.remove.confirm"), MessageBoxResult.OK), (T.Get("common.cancel"), MessageBoxResult.Cancel));
        if (answer != MessageBoxResult.OK) return;
        BeamModel.Run(() => _model.Service.RevokeDeviceAsync(device.DeviceId), _window, device.DisplayName);
    }

    void CancelWaiting(TrustedDevice device)
    {
        var waiting = Waiting(device);
        // With nothing queued, no confirmation is shown.
        if (waiting.Count == 0) return;
        if (MessageDialog.Ask(_window, T.Format("device.cancelWaiting.title", device.DisplayName),
                       T.Count("device.cancelWaiting.text", waiting.Count),
                       MessageBoxImage.Question, MessageBoxResult.Cancel,
                       (T.Get("transfer.cancel.confirm"), MessageBoxResult.OK), (T.Get("common.cancel"), MessageBoxResult.Cancel)) != MessageBoxResult.OK) return;
        // Cancels only the transfers counted in the dialog. One call goes out per transfer, each
        // reporting its own failure.
        foreach (var transfer in waiting)
            BeamModel.Run(() => _model.Service.CancelTransferAsync(transfer.TransferId), _window, device.DisplayName);
    }
}
