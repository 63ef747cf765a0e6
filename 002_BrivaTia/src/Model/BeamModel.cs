/*
 * Wraps an IBeamService and turns its many events into one Changed notification, plus
 * TransferChanged and SettingsChanged, for the window code. It also caches state the service does
 * not hold: the latest device check per device, which list each transfer was last placed in,
 * whether port mapping was ever on, and which failed transfers were already logged. StartAsync
 * starts the service and then loads settings and probes port mapping. Commands go through Run or
 * RunFolder, which log a BeamException and show it as a warning.
 */
using BrivaTia.Client;
using BrivaTia.Foundation;
using System.Collections.Concurrent;

namespace BrivaTia.Model;

public sealed class BeamModel
{
    public IBeamService Service { get; }

    public event Action? Changed;
    public event Action<TransferInfo>? TransferChanged;
    public event Action? SettingsChanged;

    public BeamSettings? Settings { get; private set; }

    /// <summary>
    /// Last TransferList seen per transfer id, so progress updates that keep a transfer in the same
    /// list do not raise Changed.
    /// </summary>
    readonly Dictionary<string, TransferList> _lists = new();
    /// <summary>
    /// Holds only the newest DeviceCheck per device id; each DeviceChecked event replaces the
    /// earlier one.
    /// </summary>
    readonly Dictionary<string, DeviceCheck> _checks = new();

    /// <summary>
    /// Completed transfers whose finish (or start) time is before this value are hidden from the
    /// Completed list and counted by OlderCompleted instead.
    /// </summary>
    public long CompletedSince { get; set; } = BeamTime.Now();

    readonly string? _defaultPairingServiceUrl;
    /// <summary>
    /// Used as a concurrent set; the byte value is ignored. TryAdd succeeds only once per transfer
    /// id, so repeated Failed updates for the same transfer log its error once.
    /// </summary>
    readonly ConcurrentDictionary<string, byte> _failedNotedSet = new();

    public DeviceCheck? LastCheck(string deviceId) => _checks.TryGetValue(deviceId, out var c) ? c : null;

    public bool StartRequested { get; private set; }
    public bool KeyStoreWaiting { get; private set; }

    public bool ServiceDeployed
        => !string.IsNullOrEmpty(Settings?.PairingServiceUrl);

    /// <summary>
    /// Also true while Settings is still null, because null is not equal to true.
    /// </summary>
    public bool ServiceSwitchedOff =>
        Preferences.Shared.PairingServiceAccepted
        && Settings?.PairingServiceEnabled != true;

    /// <summary>
    /// A null Settings counts as disabled, so this sends the change before settings are loaded.
    /// </summary>
    public Task UseServiceAsync(System.Windows.Window? owner = null) =>
        Settings?.PairingServiceEnabled != true
            ? ChangeSettingsAsync(new SettingsChange { PairingServiceEnabled = true }, owner)
            : Task.CompletedTask;

    public BeamModel(IBeamService service, string? defaultPairingServiceUrl = null)
    {
        Service = service;
        _defaultPairingServiceUrl = defaultPairingServiceUrl;
        service.StateChanged += (_, _) => Raise();
        service.StatusChanged += (_, _) => Raise();
        service.ActivityChanged += (_, _) => Raise();
        service.DevicesChanged += (_, _) => Raise();
        service.NearbyChanged += (_, _) => Raise();
        service.ReachabilityChanged += (_, _) => Raise();
        // A failed connect is logged before Changed is raised.
        service.ConnectUpdated += (_, u) =>
        {
            if (u.State == ConnectState.Failed)
                NoteConnect(u.Error?.Code);
            Raise();
        };
        service.PairingFinished += (_, r) => { if (!r.Ok) NotePairing(r.Error?.Code); };
        service.GuestEnded += (_, end) => { if (end.Error is { } err) NoteGuest(err.Code); };
        // TransferUpdated has three handlers, which run in subscription order: log a failure once,
        // forward to TransferChanged, then raise Changed if the transfer's list changed.
        service.TransferUpdated += (_, t) =>
        {
            if (t.State == TransferState.Failed && t.Error is { } err
                && _failedNotedSet.TryAdd(t.TransferId, 0))
                NoteTransfer(err.Code);
        };
        service.QueueChanged += (_, _) => Raise();
        // Latches to true the first time any state other than Off or Unknown is reported; no
        // handler here sets it back.
        service.PortMappingChanged += (_, m) =>
        {
            if (m.State != PortMappingState.Off && m.State != PortMappingState.Unknown)
                PortMappingWasOn = true;
        };
        service.DeviceChecked += (_, c) => { _checks[c.DeviceId] = c; Raise(); };
        service.KeyStoreWaiting += (_, _) => { KeyStoreWaiting = true; Raise(); };
        // Any state other than Starting ends the key store wait; this handler does not raise
        // Changed itself.
        service.StateChanged += (_, state) => { if (state != CoreState.Starting) KeyStoreWaiting = false; };
        service.TransferUpdated += (_, transfer) => TransferChanged?.Invoke(transfer);
        service.TransferUpdated += (_, transfer) =>
        {
            var list = ListOf(transfer);
            if (!_lists.TryGetValue(transfer.TransferId, out var old) || old != list)
            {
                _lists[transfer.TransferId] = list;
                Raise();
            }
        };
    }

    public BeamStatus Status => Service.Status;
    public Activity Activity => Service.Activity;

    public IReadOnlyList<TrustedDevice> Devices
    {
        // Returns a new list sorted by display name, ignoring case under the current culture.
        get { var sorted = new List<TrustedDevice>(); sorted.AddRange(Service.Devices.OrderBy(d => d.DisplayName, StringComparer.CurrentCultureIgnoreCase)); return sorted.AsReadOnly(); }
    }

    public IReadOnlyList<NearbyDevice> Nearby
    {
        get
        {
            // A nearby device is hidden if it carries a TrustedDeviceId or if its ShortId matches
            // one taken from a trusted fingerprint. Empty short IDs are left out so that short
            // fingerprints match nothing.
            var trusted = Devices.Select(d => ShortIdOf(d.Fingerprint)).Where(s => s.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var untrusted = new List<NearbyDevice>();
            untrusted.AddRange(Service.Nearby.Where(n => n.TrustedDeviceId is null && !trusted.Contains(n.ShortId)));
            return untrusted.AsReadOnly();
        }
    }

    internal static string ShortIdOf(string fingerprint)
    {
        // Keeps letters and digits only, then the first eight, lower-cased. For example,
        // "AB:CD:12:34:EF:56" becomes "ABCD1234EF56", which gives "abcd1234"; fewer than eight
        // such characters gives "".
        var hex = new string(fingerprint.Where(char.IsLetterOrDigit).ToArray());
        if (hex.Length < 8) return "";
        return hex[..8].ToLowerInvariant();
    }

    public IReadOnlyList<TransferInfo> Transfers => Service.Transfers;

    public TrustedDevice? Device(string id) => Service.Devices.FirstOrDefault(d => d.DeviceId == id);

    public static bool IdentityChanged(TrustedDevice device)
        => device.LastStatus == Client.LastStatus.IdentityMismatch || device.Mismatch is not null;

    /// <summary>
    /// Returns the matching transfers in reverse of the service's order.
    /// </summary>
    public IEnumerable<TransferInfo> In(TransferList list) =>
        Transfers.Where(t => ListOf(t) == list && Shown(t, list)).Reverse();
    public int Count(TransferList list) =>
        Transfers.Count(t => ListOf(t) == list && Shown(t, list));

    internal int OlderCompleted =>
        Transfers.Count(t => ListOf(t) == TransferList.Completed && !Shown(t, TransferList.Completed));

    /// <summary>
    /// Only the Completed list is filtered. For example, with CompletedSince 1000, a transfer with
    /// no FinishedAt and StartedAt 900 is hidden.
    /// </summary>
    bool Shown(TransferInfo t, TransferList list) =>
        list != TransferList.Completed || (t.FinishedAt ?? t.StartedAt) >= CompletedSince;

    /// <summary>
    /// A sent transfer that failed with "declined" or "timeout" counts as Completed; any other
    /// failure, including received ones with those codes, goes to Attention.
    /// </summary>
    public static TransferList ListOf(TransferInfo transfer) => transfer.State switch
    {
        TransferState.WaitingForDevice => TransferList.Queued,
        TransferState.Completed => TransferList.Completed,
        TransferState.Failed when transfer.Direction == TransferDirection.Send
            && transfer.Error?.Code is "declined" or "timeout" => TransferList.Completed,
        TransferState.Failed or TransferState.Cancelled or TransferState.NeedsAttention => TransferList.Attention,
        _ => TransferList.Active
    };

    public bool MovingBytes => Service.Activity.KeepAwake;

    /// <summary>
    /// StartRequested is raised before any await. A BeamException from any step skips the steps
    /// after it without a message; other exceptions propagate. Changed is raised again either way.
    /// </summary>
    public async Task StartAsync() { StartRequested = true; Raise(); try { await Service.StartAsync(); await ReloadSettingsAsync(); await CheckPortMappingAsync(); } catch (BeamException) { } Raise(); }

    public bool PortMappingSupported { get; private set; }

    public bool PortMappingWasOn { get; private set; }

    async Task CheckPortMappingAsync()
    {
        // Support is judged only by whether the call throws a BeamException; the returned mapping
        // is discarded.
        try { await Service.GetPortMappingAsync(); PortMappingSupported = true; }
        catch (BeamException) { PortMappingSupported = false; }
    }

    public async Task ReloadSettingsAsync()
    {
        var s = await Service.GetSettingsAsync();
        // The default URL is written to the service only when one was given and the stored URL is
        // blank; Settings then takes the service's reply. Exceptions are not caught here.
        if (_defaultPairingServiceUrl is not null && string.IsNullOrWhiteSpace(s.PairingServiceUrl))
            s = await Service.UpdateSettingsAsync(new SettingsChange { PairingServiceUrl = _defaultPairingServiceUrl });
        Settings = s;
        SettingsChanged?.Invoke();
    }

    public async Task ChangeSettingsAsync(SettingsChange change, System.Windows.Window? owner = null)
    {
        // If the update throws a BeamException, Settings keeps its old value and neither event
        // fires.
        await Run(async () => { Settings = await Service.UpdateSettingsAsync(change); SettingsChanged?.Invoke(); Raise(); }, owner);
    }

    public Task ChooseDownloadFolderAsync(string folder, System.Windows.Window? owner = null) =>
        RunFolder(async () => { Settings = await Service.UpdateSettingsAsync(SettingsChange.ChooseDownloadFolder(folder)); SettingsChanged?.Invoke(); Raise(); }, owner);

    /// <summary>
    /// Same handling as Run, but the message comes from FolderError and names no device.
    /// </summary>
    public static async Task RunFolder(Func<Task> command, System.Windows.Window? owner = null,
        [System.Runtime.CompilerServices.CallerMemberName] string action = "")
    {
        try { await command(); }
        catch (BeamException error)
        {
            BrivaTia.Foundation.ErrorLog.Note(error.Code, action);
            BrivaTia.Foundation.WindowClosing.WhenNoneClosing(() =>
                MessageDialog.Show(owner, FolderError(error.Error), "BrivaTia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning));
        }
    }

    /// <summary>
    /// The "io" code gets a specific not-writable message; every other code uses the general error
    /// text.
    /// </summary>
    public static string FolderError(BeamError error) =>
        error.Code == "io" ? T.Get("receive.error.notWritable") : ErrorText.For(error);

    /// <summary>
    /// Only BeamException is caught: it is logged with the caller's member name and shown as a
    /// warning once no window is closing. Other exceptions pass to the caller.
    /// </summary>
    /// <param name="deviceName">Names the device in the error text when <paramref name="device"/> is not given.</param>
    /// <param name="actionName">The action's name in the error log, in place of the caller's name (<paramref name="fallbackActionName"/> likewise).</param>
    public static async Task Run(Func<Task> command, System.Windows.Window? owner = null, string? device = null,
        [System.Runtime.CompilerServices.CallerMemberName] string action = "", string? deviceName = null, string? actionName = null, string? fallbackActionName = null)
    {
        device ??= deviceName;
        // An explicit actionName takes precedence over fallbackActionName, and both take
        // precedence over the caller's member name.
        action = actionName ?? fallbackActionName ?? action;
        try { await command(); }
        catch (BeamException error)
        {
            BrivaTia.Foundation.ErrorLog.Note(error.Code, action);
            BrivaTia.Foundation.WindowClosing.WhenNoneClosing(() =>
                MessageDialog.Show(owner, ErrorText.For(error.Error, device), "BrivaTia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning));
        }
    }

    internal void Raise() => Changed?.Invoke();

    /// <summary>
    /// These loggers record only the error code, with no action name; a null code is passed through
    /// as it is.
    /// </summary>
    static void NoteConnect(string? code) { BrivaTia.Foundation.ErrorLog.Note(code); }

    static void NotePairing(string? code) { BrivaTia.Foundation.ErrorLog.Note(code); }

    static void NoteGuest(string? code) { BrivaTia.Foundation.ErrorLog.Note(code); }

    static void NoteTransfer(string? code) { BrivaTia.Foundation.ErrorLog.Note(code); }
}
