/*
 * Builds the Devices page, a list on the left and the selection's detail on the right, from the
 * DevicesViewModel and the MainViewModel. Collection changes, view model property changes, the
 * model's Settings and each model refresh all go through Post, which queues one background Update
 * on the UI thread. Update refills the list only when it is marked stale, reselects the row whose
 * tag equals the view model's Selected, then lets ShowDetail rebuild the pane only when a small
 * state value differs from the last one. Selection flows back through the list's SelectionChanged,
 * which is ignored while the page itself fills.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using BrivaTia.Pairing;
using BrivaTia.Text;
using BrivaTia.ViewModels;

namespace BrivaTia.Views;

// The devices: this computer, the trusted devices and the nearby ones in a list, and beside it
// what the selection offers. With nothing selected, the trusted devices side by side in a table.
public sealed class DevicesPage : ContentControl
{
    private readonly MainViewModel _model;
    private readonly DevicesViewModel _devices;
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
    private readonly ContentControl _detail = new() { Focusable = false, Margin = new Thickness(0, 0, 12, 0) };
    /// <summary>
    /// True only inside Update, while rows are cleared, added and reselected, so the
    /// SelectionChanged events those steps raise are not written back into the view model.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Set by Post and cleared at the start of Update, so at most one Update is waiting in the
    /// dispatcher queue at a time.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Starts true so the first Update fills the list; a change of Selected alone leaves it false,
    /// so only the highlighted row and the detail change.
    /// </summary>
    private bool _listStale = true;
    /// <summary>
    /// A fresh object equals none of the state tuples ShowDetail builds, so the first ShowDetail
    /// always builds a pane.
    /// </summary>
    private object? _shown = new();

    public DevicesPage(MainViewModel model)
    {
        _model = model;
        _devices = model.Devices;
        Focusable = false;
        // With no horizontal scrolling the list's width is fixed by the 260-pixel column, so long
        // names in a row are trimmed with an ellipsis rather than widening it.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(_list, Strings.Get("nav.devices"));
        // Rows the page puts in itself do not count as the person choosing.
        _list.SelectionChanged += (_, _) => { if (!_filling) _devices.Selected = (_list.SelectedItem as ListBoxItem)?.Tag; };
        var pane = new Border { Child = _list, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(4) };
        pane.Brush(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        pane.Brush(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        var detail = new ScrollViewer { Content = _detail, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Margin = new Thickness(16, 0, 0, 0) };
        Grid.SetColumn(detail, 1);
        // The list sits in a fixed 260-pixel column; the detail's ScrollViewer takes the rest of
        // the width.
        Content = new Grid { ColumnDefinitions = new ColumnDefinitions("260,*"), Margin = new Thickness(16), Children = { pane, detail } };
        // Followed only while shown; a page shown again catches up at once.
        AttachedToVisualTree += (_, _) => { Follow(true); _listStale = true; Update(); };
        // Unsubscribing on detach keeps a hidden page from rebuilding rows nobody sees.
        DetachedFromVisualTree += (_, _) => Follow(false);
        // The page is filled once at construction, before it is attached and before any handler is
        // subscribed.
        Update();
    }

    /// <summary>
    /// Internal accessors to the list and to the control currently in the detail pane; Detail is
    /// null when that content is not a Control.
    /// </summary>
    internal ListBox List => _list;
    internal Control? Detail => _detail.Content as Control;

    /// <summary>
    /// The window the page sits in, handed to every dialog, prompt and picker the page opens.
    /// </summary>
    private Window? Owner => Ui.WindowOf(this);

    /// <summary>
    /// Every handler is removed before any is added, so attaching twice in a row never subscribes a
    /// handler twice; removing one that is not subscribed does nothing.
    /// </summary>
    private void Follow(bool on)
    {
        _devices.Trusted.CollectionChanged -= OnListChanged;
        _devices.Nearby.CollectionChanged -= OnListChanged;
        _devices.PropertyChanged -= OnDevicesChanged;
        _model.PropertyChanged -= OnModelChanged;
        _model.Changed -= Post;
        if (!on) return;
        _devices.Trusted.CollectionChanged += OnListChanged;
        _devices.Nearby.CollectionChanged += OnListChanged;
        _devices.PropertyChanged += OnDevicesChanged;
        _model.PropertyChanged += OnModelChanged;
        // Every refresh, for this computer's addresses; the detail is rebuilt only when it changed.
        _model.Changed += Post;
    }

    /// <summary>
    /// Any change to the trusted or nearby collection means rows were added, removed or replaced,
    /// so the list must be filled again.
    /// </summary>
    private void OnListChanged(object? sender, EventArgs e) { _listStale = true; Post(); }

    private void OnDevicesChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A property other than Selected, such as ShowsNearby, can change which rows exist, so it
        // forces a refill; Selected alone does not.
        if (e.PropertyName != nameof(DevicesViewModel.Selected)) _listStale = true;
        Post();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Of the model's properties only Settings is followed here; other refreshes reach the page
        // through Changed.
        if (e.PropertyName == nameof(MainViewModel.Settings)) Post();
    }

    // A burst of changes costs one update.
    private void Post()
    {
        if (_pending) return;
        _pending = true;
        // Background priority lets input and layout run first, so changes that arrive before the
        // queued Update runs are folded into it.
        Dispatcher.UIThread.Post(Update, DispatcherPriority.Background);
    }

    private void Update()
    {
        // Cleared first, so a change raised while Update runs queues a fresh Update instead of
        // being lost.
        _pending = false;
        _filling = true;
        if (_listStale) Fill();
        _listStale = false;
        // Header rows and the empty placeholder have a null Tag and are never picked. When no
        // row's tag equals Selected the list shows no selection, and since _filling is still set,
        // that leaves the view model's Selected as it was.
        _list.SelectedItem = _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag is not null && Equals(i.Tag, _devices.Selected));
        _filling = false;
        ShowDetail();
    }

    private void Fill()
    {
        // Rows are rebuilt in a fixed order: this computer, then the trusted devices under a
        // header shown only when there are any, then the nearby section.
        _list.Items.Clear();
        var me = _devices.ThisComputer;
        _list.Items.Add(BeamUi.GroupHeader(Strings.Get("devices.thisComputer")));
        // The ThisComputerItem itself is the tag, so choosing this row sets Selected to it and
        // ShowDetail shows this computer's pane.
        _list.Items.Add(Row(me, "\uF35A", me.Name, Ui.Secondary(me.ReachText)));
        if (_devices.Trusted.Count > 0) _list.Items.Add(BeamUi.GroupHeader(Strings.Get("devices.trusted")));
        foreach (var device in _devices.Trusted)
        {
            // A changed identity says so in the caution colour instead of how the device is reached.
            var status = device.IdentityChanged
                ? Ui.Secondary(Strings.Get("device.identityChanged.badge")).Brush(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush")
                : BeamUi.ReachMark(device.Reach, device.Name, oneLine: true);
            _list.Items.Add(Row(device, "\uF1A5", device.Name, status));
        }
        // Without looking for nearby devices the section is left out rather than shown empty.
        if (!_devices.ShowsNearby) return;
        _list.Items.Add(BeamUi.GroupHeader(Strings.Get("devices.nearby")));
        if (_devices.Nearby.Count == 0)
            _list.Items.Add(new ListBoxItem { Content = BeamUi.EmptyLine(Strings.Get("empty.nearby")), IsEnabled = false, Focusable = false });
        foreach (var nearby in _devices.Nearby) _list.Items.Add(Row(nearby, "\uF35A", nearby.Name, null));
    }

    /// <summary>
    /// Builds a list row from an icon and a name with an optional status line beneath; the tag is
    /// what the list's SelectionChanged hands to the view model.
    /// </summary>
    private static ListBoxItem Row(object tag, string glyph, string name, Control? status)
    {
        var icon = Ui.Icon(glyph);
        icon.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(icon, Dock.Left);
        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis });
        if (status is not null) labels.Children.Add(status);
        var item = new ListBoxItem { Content = new DockPanel { Children = { icon, labels } }, Tag = tag, Padding = new Thickness(8, 4) };
        AutomationProperties.SetName(item, name);
        return item;
    }

    private void ShowDetail()
    {
        // Each arm holds exactly what its pane reads. A device pane depends on ServiceDeployed and
        // ServiceSwitchedOff through ConnectRow; this computer's pane on its listen addresses
        // joined into one string; a nearby pane on whether the peer is still listed. With no
        // selection the tuple is (true, 0) or (false, 0), so the overview is rebuilt only when the
        // trusted list turns empty or non-empty.
        var selected = _devices.Selected;
        // Rebuilt only when what it shows changed, so a refresh leaves typed text and focus alone.
        object state = selected switch
        {
            DeviceItem => (selected, _model.ServiceDeployed, _model.ServiceSwitchedOff),
            ThisComputerItem => (selected, string.Join(" ", _model.Service.Status?.ListenAddresses ?? [])),
            NearbyItem nearby => (selected, _devices.Nearby.Contains(nearby)),
            _ => (_devices.Trusted.Count > 0, 0),
        };
        if (Equals(state, _shown)) return;
        _shown = state;
        // The guard matches the Contains flag in the state above: a nearby peer that has left the
        // list falls through to the overview.
        _detail.Content = selected switch
        {
            DeviceItem device => DeviceDetail(device),
            ThisComputerItem me => ThisComputerDetail(me),
            NearbyItem nearby when _devices.Nearby.Contains(nearby) => NearbyDetail(nearby),
            _ => Overview(),
        };
    }

    private static StackPanel Column(params Control[] children)
    {
        var column = new StackPanel { Spacing = 4 };
        foreach (var child in children) column.Children.Add(child);
        return column;
    }

    private static TextBlock Title(string text) =>
        new() { Text = text, FontSize = 24, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// The 20-pixel top margin sets each section apart from the card above it.
    /// </summary>
    private static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 14, FontWeight = FontWeight.SemiBold, Margin = new Thickness(2, 20, 0, 4) };

    private static Grid Fact(string title, string value) => Ui.Row(title, null, Ui.Secondary(value));

    // A value under the row's title in a fixed-width font, for addresses and fingerprints.
    private static Grid ValueRow(string? title, string value, Control? change)
    {
        // The cast assumes the first child of the grid Ui.Row returns is a StackPanel holding the
        // title; the value is appended beneath it. Any other first child throws
        // InvalidCastException.
        var row = Ui.Row(title, null, change);
        ((StackPanel)row.Children[0]).Children.Add(Ui.Selectable(value, 12, true, Ui.Monospace));
        return row;
    }

    private Control Overview()
    {
        // With no trusted devices an empty state offers the add-device button instead of an empty
        // table.
        if (_devices.Trusted.Count == 0)
            return BeamUi.EmptyState(Strings.Get("empty.devices.title"), Strings.Get("empty.devices.text"),
                Ui.Button(Strings.Get("toolbar.addDevice"), _model.AddDevice, "\uF10A", primary: true));
        var table = new Table<DeviceItem>([
            new(Strings.Get("request.name"), 140, d => d.Name),
            new(Strings.Get("device.status"), 170, d => d.IdentityChanged ? Strings.Get("device.identityChanged.badge") : d.ReachText,
                BrushKey: d => d.IdentityChanged ? "SystemFillColorCautionBrush" : d.Reach is Reach.NotReachable ? "TextFillColorSecondaryBrush" : null),
            new(Strings.Get("device.lastConnected"), 110, d => d.LastConnected is { } last ? Formats.Date(last) : Strings.Get("device.never")),
        ], Math.Min(_devices.Trusted.Count, 8) * 40 + 8) { Items = _devices.Trusted };
        // Choosing a table row sets Selected, which Posts an Update that highlights the device in
        // the list and swaps this overview for its detail.
        table.List.SelectionChanged += (_, _) => { if (table.List.SelectedItem is DeviceItem device) _devices.Selected = device; };
        table.Margin = new Thickness(0, 12, 0, 0);
        return Column(Title(Strings.Get("devices.trusted")), Ui.Secondary(Strings.Get("empty.selection")), table);
    }

    private Control ThisComputerDetail(ThisComputerItem me)
    {
        // Empty when the service has no status yet, so the address row is then blank.
        var addresses = _model.Service.Status?.ListenAddresses ?? [];
        var card = Ui.Card(
            ValueRow(Strings.Get("device.fingerprint"), DialogKit.Groups(me.Fingerprint), DialogKit.CopyButton(() => me.Fingerprint)),
            ValueRow(Strings.Get("device.addresses"), string.Join(Environment.NewLine, addresses), null));
        card.Margin = new Thickness(0, 12, 0, 0);
        var buttons = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Margin = new Thickness(0, 16, 0, 0), Children =
        {
            Ui.Button(Strings.Get("device.createInvitation"), () => PairingFlow.Shared?.ShowInvitation(Owner)),
            Ui.Button(Strings.Get("connectionDetails.copy"), () => _ = Ask.RunAsync(Owner, async () => Ui.CopyText(this, await _model.Service.CreateConnectionDetailsAsync()))),
            Ui.Button(Strings.Get("connectionDetails.paste"), () => _ = PasteDetails()),
        } };
        return Column(Title(me.Name), Ui.Secondary(me.ReachText), card, buttons);
    }

    private async Task PasteDetails()
    {
        var text = await TextPrompt.AskAsync(Owner, Strings.Get("connectionDetails.paste"), "");
        // Cancelled or blank input pairs nothing.
        if (string.IsNullOrWhiteSpace(text)) return;
        await Ask.RunAsync(Owner, async () =>
        {
            // One call reads the details and pairs; the device may not be in the list yet.
            var id = await _model.Service.ApplyConnectionDetailsAsync(text.Trim());
            // If the new device is not yet among the service's devices the message is formatted
            // with an empty name.
            var name = _model.Service.Devices.FirstOrDefault(d => d.DeviceId == id)?.DisplayName ?? "";
            await Ask.TellAsync(Owner, Strings.Format("connectionDetails.applied", name), MessageBoxImage.Information);
        });
    }

    private Control NearbyDetail(NearbyItem nearby)
    {
        // The nearby row's short id and name are copied into a NearbyDevice for the pairing flow;
        // with no shared flow the button does nothing.
        var pair = Ui.Button(Strings.Get("device.pair"), () => PairingFlow.Shared?.StartNearby(Owner,
            new NearbyDevice { ShortId = nearby.ShortId, Name = nearby.Name }), primary: true);
        pair.HorizontalAlignment = HorizontalAlignment.Left;
        pair.Margin = new Thickness(0, 12, 0, 0);
        return Column(Title(nearby.Name), Ui.Secondary(Strings.Get("add.nearby.text")), pair);
    }

    private Control DeviceDetail(DeviceItem device)
    {
        var rename = Ui.Button(Strings.Get("device.rename"), () => _ = Rename(device));
        DockPanel.SetDock(rename, Dock.Right);
        var title = Title(device.IdentityChanged ? $"{device.Name} ({Strings.Get("device.identityChanged.badge")})" : device.Name);
        var column = Column(new DockPanel { Children = { rename, title } });
        // A changed identity replaces the send buttons, the text send area and the connect row
        // with the warning card; the details, addresses and pairing buttons below follow in both
        // cases.
        if (device.IdentityChanged) column.Children.Add(Changed(device));
        else
        {
            // Sending comes first: it is what the page is for.
            column.Children.Add(BeamUi.ReachMark(device.Reach, device.Name));
            var send = Ui.Buttons(
                Ui.Button(Strings.Get("send.chooseFiles"), () => _ = SendFiles(device, false)),
                Ui.Button(Strings.Get("send.chooseFolder"), () => _ = SendFiles(device, true)));
            send.Margin = new Thickness(0, 12, 0, 4);
            column.Children.Add(send);
            column.Children.Add(new TextSendArea(_model, device.Id));
            column.Children.Add(ConnectRow(device));
        }

        var verify = Ui.Button(Strings.Get("device.verify"),
            () => VerifyWindow.Open(Owner, _devices.ThisComputer.Fingerprint, device.Name, device.Fingerprint ?? ""));
        var rows = new List<Control>
        {
            Fact(Strings.Get("device.os"), device.OsText.Length > 0 ? device.OsText : Strings.Get("device.os.unknown")),
            ValueRow(Strings.Get("device.fingerprint"), DialogKit.ShortFingerprint(device.Fingerprint ?? ""), verify),
            Fact(Strings.Get("device.lastConnected"), device.LastConnected is { } last ? Formats.Date(last) : Strings.Get("device.never")),
            Fact(Strings.Get("device.pairedOn"), Formats.Date(device.PairedOn)),
        };
        // WaitingText is null unless Waiting is above zero, so the row and its button appear only
        // while something waits; the button switches the window to the Queued section.
        if (device.WaitingText is { } waiting)
            rows.Add(Ui.Row(Strings.Get("device.waiting"), waiting, Ui.Button(Strings.Get("device.showWaiting"), () => _model.Section = Section.Queued)));
        // Unknown is shown as Ask by the view model, so these three are the choices it can show.
        rows.Add(Ui.Row(Strings.Get("device.receivePolicy"), null, Ui.Choice([
            (Strings.Get("device.receivePolicy.default"), ReceivePolicy.Default),
            (Strings.Get("device.receivePolicy.ask"), ReceivePolicy.Ask),
            (Strings.Get("device.receivePolicy.auto"), ReceivePolicy.Auto),
        ], device.ReceivePolicy, chosen => _ = Run(device, () => _model.Service.SetDeviceReceivePolicyAsync(device.Id, chosen)), 160)));
        rows.Add(FolderRow(device));
        column.Children.Add(Heading(Strings.Get("device.details")));
        column.Children.Add(Ui.Card([.. rows]));

        column.Children.Add(Heading(Strings.Get("device.addresses")));
        // Each address row captures its own address, so its button removes only that one.
        var addresses = device.Addresses.Select(address => ValueRow(null, address,
            Ui.Button(Strings.Get("device.removeAddress"), () => _ = Run(device, () => _model.Service.RemoveDeviceAddressAsync(device.Id, address))))).ToList();
        // The address card always ends with the help text and the add button, even with no
        // addresses.
        addresses.Add(Ui.Row(null, Strings.Get("device.addresses.help"), Ui.Button(Strings.Get("device.addAddress"), () => _ = AddAddress(device))));
        column.Children.Add(Ui.Card([.. addresses]));

        // Pairing again recovers trust in the same device; removing forgets it.
        var buttons = Ui.Buttons(
            Ui.Button(Strings.Get("device.pairAgain"), () => PairingFlow.Shared?.StartRepair(Owner, device)),
            Ui.Button(Strings.Get("device.remove"), () => _ = Remove(device)));
        buttons.Margin = new Thickness(0, 16, 0, 0);
        column.Children.Add(buttons);
        return column;
    }

    // What a device whose identity changed shows instead of sending.
    private static Control Changed(DeviceItem device)
    {
        var stack = Column(
            new TextBlock { Text = Strings.Format("trust.changed.title", device.Name), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
            new TextBlock { Text = Strings.Get("trust.changed.text"), TextWrapping = TextWrapping.Wrap },
            Ui.Secondary(Strings.Get("trust.changed.saved") + ": " + DialogKit.Groups(device.Fingerprint ?? ""), 0, 6));
        if (device.SeenFingerprint is { } seen) stack.Children.Add(Ui.Secondary(Strings.Get("trust.changed.seen") + ": " + DialogKit.Groups(seen)));
        if (device.SeenAddress is { } address) stack.Children.Add(Ui.Secondary(Strings.Get("trust.changed.address") + ": " + address));
        stack.Margin = new Thickness(16);
        var card = Ui.Card(stack);
        card.Margin = new Thickness(0, 12, 0, 0);
        return card;
    }

    // Connect now, with why it can't, the attempt under way, or its failure beside it.
    private Control ConnectRow(DeviceItem device)
    {
        // The first cause wins: a peer that can't be reached now asks for pairing again before a
        // missing or switched-off service is mentioned. Any cause disables the button.
        var blocked = device.CanConnectNow == false ? Strings.Get("device.connect.pairAgain")
            : !_model.ServiceDeployed ? Strings.Get("device.connect.unavailable")
            : _model.ServiceSwitchedOff ? Strings.Get("device.connect.serviceOff")
            : null;
        // While a search or connection is under way the same button cancels it instead of starting
        // another.
        var running = device.Connection?.State is ConnectState.Looking or ConnectState.Connecting;
        var button = Ui.Button(Strings.Get(running ? "common.cancel" : "device.connect"),
            () => _ = running ? Run(device, () => _model.Service.CancelConnectAsync(device.Id)) : Connect(device));
        button.IsEnabled = blocked is null;
        // The help text follows the same order: a blocking reason, then the attempt in progress,
        // then a failure's error text, then the usual help. A Failed state without an Error shows
        // the usual help.
        var help = Ui.Secondary(blocked ?? (running ? Strings.Get("state.connecting")
            : device.Connection is { State: ConnectState.Failed, Error: { } error } ? ErrorText.For(error, device.Name)
            : Strings.Get("device.connect.help")), 12, 0);
        help.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(button, Dock.Left);
        return new DockPanel { Margin = new Thickness(0, 12, 0, 0), Children = { button, help } };
    }

    // The pairing service is explained before its first use.
    private Task Connect(DeviceItem device)
    {
        // Go is run at once when the notice was already accepted or no pairing flow exists;
        // otherwise the notice receives Go and decides when to run it, and this method returns at
        // once.
        Task Go() => Run(device, () => _model.Service.ConnectNowAsync(device.Id));
        if (Preferences.Shared.PairingServiceAccepted || PairingFlow.Shared is not { } flow) return Go();
        flow.Window(Owner).ShowServiceNoticeFor(Go);
        return Task.CompletedTask;
    }

    private Control FolderRow(DeviceItem device)
    {
        var change = Ui.Button(Strings.Get("common.change"), () => _ = ChooseFolder(device));
        // Going back to the usual folder is offered only while the device has one of its own.
        var usual = device.ReceiveDir is null ? null
            : Ui.Button(Strings.Get("device.receiveDir.useDefault"), () => _ = Run(device, () => _model.Service.SetDeviceReceiveDirAsync(device.Id, "")));
        var row = Ui.Row(Strings.Get("device.receiveDir"), null, Ui.Buttons(usual, change));
        ((StackPanel)row.Children[0]).Children.Add(device.ReceiveDir is { } folder
            ? new PathTextBlock { Path = folder }
            : Ui.Secondary(Strings.Get("device.receiveDir.default")));
        return row;
    }

    private async Task ChooseFolder(DeviceItem device)
    {
        // The picker starts at the device's own folder, if any; a cancelled picker returns null
        // and changes nothing.
        var folder = await FilePicker.ChooseFolderAsync(Owner, Strings.Get("device.receiveDir"), device.ReceiveDir);
        if (folder is not null) await Run(device, () => _model.Service.SetDeviceReceiveDirAsync(device.Id, folder));
    }

    private async Task SendFiles(DeviceItem device, bool folder)
    {
        IReadOnlyList<string>? paths;
        // A picker failure is logged and the send is abandoned rather than shown as an error.
        try { paths = await FilePicker.ChooseAsync(Owner, folder); }
        catch (Exception e) when (e is not OutOfMemoryException) { App.Log(e); return; }
        // A cancelled or empty choice sends nothing.
        if (paths is { Count: > 0 }) await Run(device, () => _model.Service.SendAsync(device.Id, paths));
    }

    private async Task Rename(DeviceItem device)
    {
        // A null answer means the prompt was dismissed and the name stays; otherwise the trimmed
        // text is sent.
        var name = await TextPrompt.AskAsync(Owner, Strings.Get("device.rename"), device.Name);
        // An empty name goes back to the name the device gives itself.
        if (name is not null) await Run(device, () => _model.Service.RenameDeviceAsync(device.Id, name.Trim()));
    }

    private async Task AddAddress(DeviceItem device)
    {
        // The last argument is an example address with the default pairing port shown to guide the
        // input; blank input adds nothing and one trimmed address is sent in a one-item list.
        var address = await TextPrompt.AskAsync(Owner, Strings.Get("device.addAddress"), "", $"192.168.1.20:{PairingWindow.DefaultPort}");
        if (!string.IsNullOrWhiteSpace(address)) await Run(device, () => _model.Service.AddDeviceAddressesAsync(device.Id, [address.Trim()]));
    }

    // Backed out rather than chosen, a dismissed question leaves the pairing as it is.
    private async Task Remove(DeviceItem device)
    {
        // The device is revoked only when the confirmation returns true.
        if (await Ask.ConfirmAsync(Owner, Strings.Format("device.remove.title", device.Name), Strings.Get("device.remove.text"), Strings.Get("device.remove.confirm")))
            await Run(device, () => _model.Service.RevokeDeviceAsync(device.Id));
    }

    /// <summary>
    /// Every service command from this page runs through Ask.RunAsync with the owner window and the
    /// device's name.
    /// </summary>
    private Task Run(DeviceItem device, Func<Task> command) => Ask.RunAsync(Owner, command, device.Name);
}
