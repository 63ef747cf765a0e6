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
using BrivaTia.History;
using BrivaTia.Platform;
using BrivaTia.ViewModels;

namespace BrivaTia.Views;

/// <summary>The history page: search, filters by direction, device, type, status and date, the
/// matching rows, and per-entry open, show-in-folder, retry and remove. It listens for change
/// notifications while shown and reloads on new data.</summary>
public sealed class HistoryView : DockPanel
{
    private static IThumbnails? s_thumbnails;

    /// <summary>The preview source for history rows; the setter replaces it.</summary>
    internal static IThumbnails Thumbnails { get => s_thumbnails ??= Platform.Thumbnails.ForDesktop(); set => s_thumbnails = value; }

    private readonly MainViewModel _model;
    private readonly IBeamService _service;
    private readonly TextBox _search = new() { MinWidth = 220, PlaceholderText = Strings.Get("history.search") };
    private readonly ComboBox _direction, _device, _type, _status, _date;
    private readonly StackPanel _list = new() { Spacing = 6 };
    private readonly Button _clear;
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly Dictionary<string, HistoryRowView> _rows = [];
    private readonly Dictionary<string, string> _deviceNames = [];
    private string? _shownDevices;
    private IReadOnlyList<HistoryEntry> _entries = [];
    private int _total;
    private bool _listening, _filling;
    private int _version;

    public HistoryView(MainViewModel model)
    {
        _model = model;
        _service = model.Service;
        AutomationProperties.SetName(_search, Strings.Get("history.search"));
        AutomationProperties.SetAutomationId(_search, "historySearch");
        _search.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty || _filling) return;
            // Restarting the timer means the refresh runs 250 ms after the last keystroke. Typing
            // "abc" quickly queries once.
            _typing.Stop();
            _typing.Start();
        };
        _search.KeyDown += (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Enter) return;
            // Enter refreshes at once and cancels the pending tick, so the same text is not
            // queried twice.
            _typing.Stop();
            _ = RefreshAsync();
        };
        // Stopping inside the tick makes the timer one-shot.
        _typing.Tick += (_, _) => { _typing.Stop(); _ = RefreshAsync(); };
        _direction = Filter("history.filter.direction", "historyDirection",
            ("history.filter.allDirections", null!), ("history.filter.sent", TransferDirection.Send),
            ("history.filter.received", TransferDirection.Receive));
        _type = Filter("history.filter.type", "historyType",
            ("history.filter.allTypes", null!), ("history.type.images", HistoryCategory.Images),
            ("history.type.documents", HistoryCategory.Documents), ("history.type.audio", HistoryCategory.Audio),
            ("history.type.video", HistoryCategory.Video), ("history.type.folders", HistoryCategory.Folders),
            ("history.type.otherFiles", HistoryCategory.OtherFiles), ("history.type.text", HistoryCategory.Text),
            ("history.type.links", HistoryCategory.Links));
        _status = Filter("history.filter.status", "historyStatus",
            ("history.filter.anyStatus", null!), ("history.status.completed", TransferState.Completed),
            ("history.status.failed", TransferState.Failed), ("history.status.cancelled", TransferState.Cancelled));
        _date = Filter("history.filter.date", "historyDate",
            ("history.filter.anyTime", HistoryPeriod.AnyTime), ("history.date.today", HistoryPeriod.Today),
            ("history.date.last7Days", HistoryPeriod.Last7Days), ("history.date.last30Days", HistoryPeriod.Last30Days));
        _device = new ComboBox { MinWidth = 160 };
        AutomationProperties.SetName(_device, Strings.Get("history.filter.device"));
        AutomationProperties.SetAutomationId(_device, "historyDevice");
        // Attached before FillDevices. The refill sets _filling, so construction does not trigger
        // a refresh.
        _device.SelectionChanged += (_, _) => Changed();
        FillDevices();
        _clear = Ui.Button(Strings.Get("settings.privacy.clearHistory"), () => _ = ClearAsync());
        AutomationProperties.SetAutomationId(_clear, "historyClear");
        _clear.VerticalAlignment = VerticalAlignment.Center;

        var title = new TextBlock
        {
            Text = Strings.Get("history.title"),
            FontSize = 28,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var header = new DockPanel { Margin = new Thickness(32, 20, 32, 8) };
        // The clear button is added first and docked right, so the title fills the remaining
        // width.
        DockPanel.SetDock(_clear, Dock.Right);
        header.Children.Add(_clear);
        header.Children.Add(title);

        var filters = new WrapPanel { Margin = new Thickness(32, 0, 24, 4) };
        // This order sets both the visual order and the keyboard order of the filters.
        foreach (var control in new Control[] { _search, _direction, _device, _type, _status, _date })
        {
            control.Margin = new Thickness(0, 0, 8, 8);
            filters.Children.Add(control);
        }

        var footer = Ui.Secondary(Strings.Get("history.footer"), 0, 0);
        footer.Margin = new Thickness(32, 4, 32, 12);
        var scroll = new ScrollViewer
        {
            Content = new Avalonia.Controls.Border { Child = _list, Padding = new Thickness(32, 4, 24, 16) },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(filters, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        Children.Add(header);
        Children.Add(filters);
        Children.Add(footer);
        // Added last, so it fills the space between header, filters and footer.
        Children.Add(scroll);

        AttachedToVisualTree += (_, _) => Attach();
        DetachedFromVisualTree += (_, _) => Detach();
    }

    internal TextBox SearchBox => _search;
    internal ComboBox DirectionFilter => _direction;
    internal ComboBox DeviceFilter => _device;
    internal ComboBox TypeFilter => _type;
    internal ComboBox StatusFilter => _status;
    internal ComboBox DateFilter => _date;
    internal Button ClearButton => _clear;
    internal Dictionary<string, HistoryRowView> Rows => _rows;
    internal HistoryQuery? LastQuery { get; private set; }

    /// <summary>Chooses a filter option by its value (test/automation selection aid).</summary>
    public void Select(ComboBox box, object? value)
    {
        foreach (var item in box.Items.OfType<ComboBoxItem>())
            if (Equals(item.Tag, value)) { box.SelectedItem = item; return; }
    }

    /// <summary>The query the filters currently describe.</summary>
    public HistoryQuery Query
    {
        get
        {
            // The guest option's tag is a string too, so device holds GuestsChoice and the next
            // flag marks the guest case.
            var device = Selected(_device) as string;
            return HistoryRules.Query(
                _search.Text,
                (TransferDirection?)Selected(_direction),
                device,
                device == GuestsChoice,
                (HistoryCategory?)Selected(_type),
                (TransferState?)Selected(_status),
                Selected(_date) is HistoryPeriod p ? p : HistoryPeriod.AnyTime,
                DateTimeOffset.Now);
        }
    }

    private void Attach()
    {
        // Repeated attach events would otherwise subscribe the handlers twice.
        if (_listening) return;
        _listening = true;
        _service.HistoryChanged += OnHistoryChanged;
        // Device names arrive through the same seam as history rows, so a renamed trusted
        // device refreshes its name in the filter the moment the service publishes it.
        _service.DevicesChanged += OnDevicesChanged;
        // Reloads on every attach to pick up changes made while the page was detached.
        _ = RefreshAsync();
    }

    private void Detach()
    {
        if (!_listening) return;
        _listening = false;
        // Stops a pending search tick from refreshing after the page has left the tree.
        _typing.Stop();
        _service.HistoryChanged -= OnHistoryChanged;
        _service.DevicesChanged -= OnDevicesChanged;
    }

    /// <summary>The service publishes off the UI thread; never run the reload there.</summary>
    private void OnHistoryChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => _ = RefreshAsync());

    /// <summary>Device changes may arrive on any thread; the filter is refilled on the UI thread.</summary>
    private void OnDevicesChanged(object? sender, IReadOnlyList<TrustedDevice> devices) =>
        Dispatcher.UIThread.Post(FillDevices);

    private void Changed()
    {
        if (_filling) return;
        _typing.Stop();
        _ = RefreshAsync();
    }

    /// <summary>Queries the service and refills the ordered rows. A faulted service and an
    /// older query's late answer leave the page untouched.</summary>
    public async Task RefreshAsync()
    {
        // Each call takes a new number, and only the newest call's answer is applied. If a search
        // result arrives after a later filter change, it is dropped.
        var version = ++_version;
        var query = Query;
        HistoryPage page;
        // Only BeamException is caught. The previous rows, total and LastQuery stay as they were.
        try { page = await _service.ListHistoryAsync(query); }
        catch (BeamException) { return; }
        if (version != _version) return;
        LastQuery = query;
        _entries = page.Entries;
        _total = page.Total;
        // Devices seen in history, guests excepted, stay selectable in the device filter.
        foreach (var entry in page.Entries.Where(e => !e.Guest)) _deviceNames[entry.DeviceId] = entry.DeviceName;
        // Posted rather than called, so the device list is rebuilt after this refresh's rows are
        // shown.
        Dispatcher.UIThread.Post(FillDevices);
        Show();
    }

    private void Show()
    {
        _list.Children.Clear();
        _rows.Clear();
        // Clear follows the unfiltered total, so it stays enabled even when the filters hide every
        // row.
        _clear.IsEnabled = _total > 0;
        if (_total == 0)
        {
            // The retention setting says why nothing will ever appear, and how to begin;
            // a filter that matches nothing says the filter, not the feature, is empty.
            var turnedOff = _model.Settings?.HistoryRetention == "off";
            _list.Children.Add(BeamUi.EmptyState(null, Strings.Get(turnedOff ? "empty.history.off" : "history.empty")));
            return;
        }
        // The total is above zero here, so an empty page means the filters exclude every entry.
        if (_entries.Count == 0) { _list.Children.Add(BeamUi.EmptyState(null, Strings.Get("history.noMatch"))); return; }
        foreach (var entry in _entries)
        {
            var row = new HistoryRowView(entry, this);
            _rows[entry.EntryId] = row;
            _list.Children.Add(row);
        }
    }

    /// <summary>The device filter's value for the guest option.</summary>
    internal const string GuestsChoice = "\u0001guests";

    /// <summary>Fills the device filter from the service's trusted devices plus any device seen
    /// in history, keeps the current choice when still present, and suppresses selection
    /// events while refilling.</summary>
    private void FillDevices()
    {
        var selected = Selected(_device) as string;
        var all = new Dictionary<string, string>(_deviceNames);
        // The service's display name replaces a name learned from history for the same id.
        foreach (var device in _service.Devices) all[device.DeviceId] = device.DisplayName;
        // DevicesChanged can arrive with the very same roster after an unrelated mutation;
        // clearing and rebuilding there would close the open dropdown for nothing.
        var shown = string.Join("\n", all.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}"));
        if (shown == _shownDevices) return;
        _shownDevices = shown;
        // Restores the earlier value rather than false, so a nested fill cannot end suppression
        // early.
        var was = _filling;
        _filling = true;
        // Clearing fires SelectionChanged, which Changed ignores while _filling is set.
        _device.Items.Clear();
        void Add(string title, object? value)
        {
            var item = new ComboBoxItem { Content = title, Tag = value };
            AutomationProperties.SetName(item, title);
            _device.Items.Add(item);
        }
        Add(Strings.Get("history.filter.allDevices"), null);
        // "All devices" comes first and the guest option last. Devices in between are sorted by
        // display name, ignoring case, in the current culture.
        foreach (var (id, name) in all.OrderBy(p => p.Value, StringComparer.CurrentCultureIgnoreCase)) Add(name, id);
        Add(Strings.Get("history.filter.guest"), GuestsChoice);
        // A choice that is no longer listed falls back to the null-tagged "All devices" item.
        // Because _filling is set, no refresh follows that fallback.
        Select(_device, selected is not null && (selected == GuestsChoice || all.ContainsKey(selected)) ? selected : null);
        _filling = was;
    }

    private ComboBox Filter(string nameKey, string id, params (string NameKey, object? Value)[] items)
    {
        var box = new ComboBox { MinWidth = 140 };
        AutomationProperties.SetName(box, Strings.Get(nameKey));
        AutomationProperties.SetAutomationId(box, id);
        foreach (var (key, value) in items)
        {
            var title = Strings.Get(key);
            var item = new ComboBoxItem { Content = title, Tag = value };
            AutomationProperties.SetName(item, title);
            box.Items.Add(item);
        }
        // Set before the handler is attached, so choosing the first option does not refresh.
        box.SelectedIndex = 0;
        box.SelectionChanged += (_, _) => Changed();
        return box;
    }

    private static object? Selected(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag;

    internal Window? Owner => Ui.WindowOf(this);

    /// <summary>Asks and removes everything; true only when the person confirmed and the
    /// removal succeeded.</summary>
    internal async Task<bool> ClearAsync()
    {
        // Declining returns false without calling the service.
        if (!await Ask.ConfirmAsync(Owner, Strings.Get("settings.privacy.clearHistory.title"),
                Strings.Get("settings.privacy.clearHistory.text"), Strings.Get("history.clear.confirm"))) return false;
        var cleared = false;
        // A failure is shown to the person and leaves the answer false.
        await Ask.RunAsync(Owner, async () => { await _service.ClearHistoryAsync(); cleared = true; });
        return cleared;
    }

    /// <summary>Opens a finished entry's first file through the operating system; a missing
    /// source is said plainly and changes nothing.</summary>
    internal async Task OpenAsync(HistoryEntry entry)
    {
        var target = HistoryRules.OpenTarget(entry);
        if (target is null) { await Missing(entry); return; }
        // Entries that do not open safely are shown in their folder instead of being launched.
        if (!HistoryRules.OpensSafely(entry)) { await HistoryRules.Files.RevealAsync(target); return; }
        // Only NotFound is reported; any other result is left silent.
        if (await HistoryRules.Launcher.OpenFileAsync(target) == OpenResult.NotFound) await Missing(entry);
    }

    internal async Task ShowInFolderAsync(HistoryEntry entry)
    {
        var target = HistoryRules.Showable(entry);
        // Both a missing target and a not-found reveal are reported the same way.
        if (target is null || await HistoryRules.Files.RevealAsync(target) == RevealResult.NotFound) await Missing(entry);
    }

    /// <summary>Retries one entry: a transfer of this session through the service's transfer
    /// retry, an older entry by its history id. A missing source or an unpaired device is said
    /// plainly; any other failure shows its error.</summary>
    internal async Task RetryAsync(HistoryEntry entry)
    {
        try
        {
            // In-session entries retry by transfer id, and older ones by entry id.
            if (HistoryRules.InSession(entry, _service))
                await _service.RetryTransferAsync(entry.TransferId);
            else
                await _service.RetryHistoryEntryAsync(entry.EntryId);
        }
        catch (BeamException ex) when (ex.Code is "source_missing" or "not_found")
        {
            await Ask.TellAsync(Owner, ex.Code == "source_missing"
                ? Strings.Format("history.retry.missing", ex.Error.Path ?? entry.SourcePaths.FirstOrDefault() ?? entry.DisplayName)
                : Strings.Get("history.retry.unpaired"), MessageBoxImage.Information);
        }
        catch (BeamException ex) { await Ask.TellAsync(Owner, ErrorText.For(ex.Error, entry.DeviceName), MessageBoxImage.Warning); }
    }

    internal async Task RemoveAsync(HistoryEntry entry) =>
        await Ask.RunAsync(Owner, () => _service.RemoveHistoryEntryAsync(entry.EntryId), entry.DeviceName);

    /// <summary>Tells the person that an entry's file is no longer where it was.</summary>
    private Task Missing(HistoryEntry entry) =>
        Ask.TellAsync(Owner, Strings.Format("attention.missing",
            HistoryRules.Names(entry).FirstOrDefault() ?? entry.DisplayName), MessageBoxImage.Information);

    internal bool CanRetry(HistoryEntry entry) =>
        HistoryRules.CanRetry(entry, _service);
}
