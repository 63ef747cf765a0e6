/*
 * Shows transfer history as a filtered list. The search box and the five combo boxes are read
 * through Query into a HistoryQuery, which RefreshAsync sends to the service; the answer replaces
 * the list with one HistoryRow per entry, or with an empty-state message. Loaded subscribes to the
 * service's history and device events and starts a refresh, and Unloaded unsubscribes. Each
 * refresh takes a version number, so only the newest answer is shown. The device filter is rebuilt
 * from names seen in history plus the service's devices, and `_building` stops that rebuild from
 * starting another refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;
using BrivaTia.Settings;
using BrivaTia.Thumbnails;

namespace BrivaTia.History;

// The History tab: transfers sent or received, with search and filters.
public sealed class HistoryPage : DockPanel
{
    /// <summary>
    /// Tag of the last item in the device filter, the guest choice; FillDevices keeps it selectable
    /// even though it is not a key of the device-name map.
    /// </summary>
    private const string GuestsTag = "\u0001guests";
    private readonly IBeamService _service;
    private readonly TextBox _search;
    private readonly ComboBox _direction, _device, _type, _status, _date;
    private readonly StackPanel _list;
    private readonly Button _clear;
    /// <summary>
    /// Keyed by EntryId and rebuilt from scratch by every Show.
    /// </summary>
    private readonly Dictionary<string, HistoryRow> _rows = [];
    private readonly DispatcherTimer _typing;
    /// <summary>
    /// Names taken from non-guest entries; in this class it is only added to, so a device seen once
    /// stays in the filter after it leaves the current results.
    /// </summary>
    private readonly Dictionary<string, string> _deviceNames;
    private IReadOnlyList<HistoryEntry> _entries = [];
    /// <summary>
    /// Count reported by the service; Show treats zero as no history at all, and zero entries with
    /// a nonzero total as no match.
    /// </summary>
    private int _total;
    /// <summary>
    /// `_building` is true while FillDevices replaces the device items, so the selection changes it
    /// raises are ignored.
    /// </summary>
    private bool _historyOff, _listening, _building;
    /// <summary>
    /// Raised by each refresh; an answer is applied only if its number is still current.
    /// </summary>
    private int _version;
    public ThumbnailService Thumbnails { get; set; }

    /// <summary>
    /// Each "all" item carries a null tag, so the nullable casts give null and that filter is left
    /// out; the date items all carry a period. Now is read on each get, so periods such as the last
    /// 7 days count back from the moment of the request.
    /// </summary>
    public HistoryQuery Query
    {
        get
        {
            return HistoryFilter.Query(
                _search.Text,
                (TransferDirection?)Selected(_direction),
                Selected(_device) is string device ? device : null,
                Selected(_device) is GuestsTag,
                (HistoryCategory?)Selected(_type),
                (TransferState?)Selected(_status),
                Selected(_date) is HistoryPeriod period ? period : default,
                DateTimeOffset.Now);
        }
    }

    /// <summary>The search box and the five filters above the list, and Clear; the list fills on Loaded
    /// and follows the service until Unloaded.</summary>
    public HistoryPage(IBeamService service)
    {
        _service = service;
        Thumbnails = ThumbnailService.Shared;
        _deviceNames = [];
        Margin = new Thickness(24, 16, 24, 0);
        _search = new TextBox { MinWidth = 220, Margin = new Thickness(0, 0, 8, 8), VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_search, T.Get("history.search"));
        AutomationIds.Id(_search, "History.Search");
        ComboBox Box() => new() { MinWidth = 130, Margin = new Thickness(0, 0, 8, 8) };
        (_direction, _device, _type, _status, _date) = (Box(), Box(), Box(), Box(), Box());
        // Fill selects index 0 before attaching its handler, so setting up the filters starts no
        // refresh.
        Fill(_direction, "history.filter.direction", ("history.filter.allDirections", null!),
            ("history.filter.received", TransferDirection.Receive), ("history.filter.sent", TransferDirection.Send));
        // The device box is filled by FillDevices rather than Fill and gets its name, id and
        // handler separately.
        FillDevices();
        AutomationProperties.SetName(_device, T.Get("history.filter.device"));
        AutomationIds.Id(_device, "History.Filter.device");
        _device.SelectionChanged += OnFilterSelectionChanged;
        Fill(_type, "history.filter.type", ("history.filter.allTypes", null!),
            ("history.type.images", HistoryCategory.Images), ("history.type.documents", HistoryCategory.Documents),
            ("history.type.audio", HistoryCategory.Audio), ("history.type.video", HistoryCategory.Video),
            ("history.type.folders", HistoryCategory.Folders), ("history.type.otherFiles", HistoryCategory.OtherFiles),
            ("history.type.text", HistoryCategory.Text), ("history.type.links", HistoryCategory.Links));
        Fill(_status, "history.filter.status", ("history.filter.anyStatus", null!),
            ("history.status.completed", TransferState.Completed), ("history.status.failed", TransferState.Failed),
            ("history.status.cancelled", TransferState.Cancelled));
        Fill(_date, "history.filter.date", ("history.filter.anyTime", HistoryPeriod.AnyTime), ("history.date.today", HistoryPeriod.Today),
            ("history.date.last7Days", HistoryPeriod.Last7Days), ("history.date.last30Days", HistoryPeriod.Last30Days));
        // Stays disabled until a refresh reports a nonzero total.
        _clear = new Button { Content = T.Get("settings.privacy.clearHistory"), Margin = new Thickness(0, 0, 0, 8), IsEnabled = false };
        AutomationIds.Id(_clear, "History.Clear");
        _clear.Click += OnClearClick;

        var bar = new DockPanel();
        // Clear is added before the WrapPanel and docked right, so the WrapPanel, as the last
        // child, takes the remaining width.
        DockPanel.SetDock(_clear, Dock.Right);
        bar.Children.Add(_clear);
        bar.Children.Add(new WrapPanel { Children = { _search, _direction, _device, _type, _status, _date } });
        SetDock(bar, Dock.Top);
        Children.Add(bar);
        _list = new StackPanel { Margin = new Thickness(0, 4, 0, 16) };
        // Added after the top-docked bar, so the scrolling list fills the rest of the page.
        Children.Add(Ui.Scrolling(_list));

        // Typing waits for a pause of 300 ms before searching.
        _typing = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = TimeSpan.FromMilliseconds(300) };
        _typing.Tick += OnTypingElapsed;
        // Each keystroke restarts the timer, so only the pause after the last keystroke triggers a
        // search.
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    internal IReadOnlyDictionary<string, HistoryRow> Rows => _rows;
    internal IReadOnlyList<HistoryEntry> Entries => _entries;
    internal HistoryQuery LastQuery { get; private set; }
    internal TextBox SearchBox => _search;
    internal ComboBox DirectionFilter => _direction;
    internal ComboBox DeviceFilter => _device;
    internal ComboBox TypeFilter => _type;
    internal ComboBox StatusFilter => _status;
    internal ComboBox DateFilter => _date;
    internal Button ClearButton => _clear;
    internal static string GuestsChoice => GuestsTag;

    /// <summary>
    /// Picks the first item whose Tag equals the value; boxed enums compare by value, null picks
    /// the "all" item, and a value with no match leaves the selection as it is. The resulting
    /// SelectionChanged refreshes unless `_building` is set.
    /// </summary>
    public void Select(ComboBox box, object value)
    {
        foreach (ComboBoxItem item in box.Items)
            if (Equals(item.Tag, value))
            {
                box.SelectedItem = item;
                return;
            }
    }

    /// <summary>
    /// Subscribes only once per load, and refreshes so the list is current every time the page is
    /// shown.
    /// </summary>
    private void Attach()
    {
        if (_listening) return;
        _listening = true;
        _service.HistoryChanged += OnHistoryChanged;
        _service.DevicesChanged += OnDevicesChanged;
        _ = RefreshAsync();
    }

    public void Detach()
    {
        if (!_listening) return;
        _listening = false;
        // Stops a pending search timer so it cannot fire after the page is unloaded.
        _typing.Stop();
        _service.HistoryChanged -= OnHistoryChanged;
        _service.DevicesChanged -= OnDevicesChanged;
    }

    /// <summary>
    /// Posts the refresh to the page's dispatcher, where the controls may be touched.
    /// </summary>
    private void OnHistoryChanged(object s, EventArgs e) =>
        Dispatcher.BeginInvoke(new Func<Task>(RefreshAsync));
    private void OnDevicesChanged(object s, IReadOnlyList<TrustedDevice> e) => Dispatcher.BeginInvoke(new Action(FillDevices));

    /// <summary>
    /// Stops the typing timer because the refresh about to start already reads the current search
    /// text.
    /// </summary>
    private void Changed()
    {
        if (_building) return;
        _typing.Stop();
        _ = RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        // Example: refresh A takes version 1 and B takes 2; if A's answer comes back last, it sees
        // `_version` at 2 and is dropped.
        var version = _version + 1;
        _version = version;
        // Read before awaiting, so LastQuery records the query that produced the answer.
        var query = Query;
        BrivaTia.Client.HistoryPage answer;
        bool off;
        try
        {
            answer = await _service.ListHistoryAsync(query, default);
            // Retention set to "off" picks the history-off message when the total is zero.
            off = (await _service.GetSettingsAsync(default)).HistoryRetention == "off";
        }
        catch (BeamException)
        {
            // A BeamException from either call leaves the list and all state as they were.
            return;
        }
        // A newer refresh has started meanwhile; its answer wins.
        if (version != _version) return;
        LastQuery = query;
        _entries = answer.Entries;
        _total = answer.Total;
        _historyOff = off;
        // Guest entries are skipped so guest names never enter the device filter.
        foreach (var entry in answer.Entries.Where(entry => !entry.Guest)) _deviceNames[entry.DeviceId] = entry.DeviceName;
        // Adds devices from the new answer before the rows are drawn; the reselection inside does
        // not trigger another refresh.
        FillDevices();
        Show();
    }

    private void Show()
    {
        _list.Children.Clear();
        _rows.Clear();
        _clear.IsEnabled = _total > 0;
        if (_total == 0)
        {
            // No history at all: the message depends on whether retention is off.
            _list.Children.Add(Kit.Empty(T.Get(_historyOff ? "empty.history.off" : "history.empty")));
            return;
        }
        // History exists, but nothing matches the current query.
        if (_entries.Count == 0)
        {
            _list.Children.Add(Kit.Empty(T.Get("history.noMatch")));
            return;
        }
        foreach (var entry in _entries)
        {
            // The row gets a callback rather than a window, so its actions look up the owner
            // window when clicked.
            var row = AutomationIds.Id(new HistoryRow(entry, _service, () => Window.GetWindow(this), Thumbnails), "History.Entry." + entry.EntryId);
            _rows[entry.EntryId] = row;
            _list.Children.Add(row);
        }
        AutomationIds.Apply(_list);
    }

    internal Task<bool> ClearAsync() => HistoryActions.ClearAsync(_service, Window.GetWindow(this));

    // Devices seen in history keep their last known name; trusted devices
    // use their current one.
    private void FillDevices()
    {
        // Kept so the selection can be restored after the items are replaced.
        var selected = Selected(_device) as string;
        // A copy, so current names of the service's devices override names from history without
        // changing `_deviceNames`.
        var names = new Dictionary<string, string>(_deviceNames);
        foreach (var device in _service.Devices) names[device.DeviceId] = device.DisplayName;
        // Restores the previous flag rather than false, so a call made while `_building` was
        // already set leaves it set.
        var building = _building;
        _building = true;
        _device.Items.Clear();
        _device.Items.Add(new ComboBoxItem { Content = T.Get("history.filter.allDevices"), Tag = null });
        // Sorted by display name, culture-aware and case-insensitive.
        foreach (var (id, name) in names.OrderBy(pair => pair.Value, StringComparer.CurrentCultureIgnoreCase))
            _device.Items.Add(new ComboBoxItem { Content = name, Tag = id });
        _device.Items.Add(new ComboBoxItem { Content = T.Get("history.filter.guest"), Tag = GuestsTag });
        // Restores the previous choice if it is the guest tag or still a known id; otherwise null
        // selects "all devices".
        Select(_device, selected is not null && (selected == GuestsTag || names.ContainsKey(selected)) ? selected : null);
        _building = building;
    }

    private void Fill(ComboBox box, string nameKey, params (string Key, object Tag)[] items)
    {
        AutomationProperties.SetName(box, T.Get(nameKey));
        // The automation id comes from the key suffix; for example "history.filter.status" gives
        // "History.Filter.status".
        AutomationIds.Id(box, "History.Filter." + nameKey.Substring("history.filter.".Length));
        foreach (var (key, tag) in items)
            box.Items.Add(new ComboBoxItem { Content = T.Get(key), Tag = tag });
        // Selected before the handler below is attached, so construction triggers no refresh.
        box.SelectedIndex = 0;
        box.SelectionChanged += (_, _) => Changed();
    }

    /// <summary>
    /// Null when nothing is selected; that is also the tag of each "all" item.
    /// </summary>
    private static object Selected(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag;

    private void OnTypingElapsed(object sender, EventArgs e)
    {
        _typing.Stop();
        _ = RefreshAsync();
    }

    /// <summary>
    /// async void because it is an event handler; it awaits the clear action with the page's window
    /// as owner.
    /// </summary>
    private async void OnClearClick(object sender, RoutedEventArgs e)
    {
        await ClearAsync();
    }

    private void OnFilterSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Changed();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Attach();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Detach();
    }
}
