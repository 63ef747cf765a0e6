using Avalonia.Threading;
using BrivaTia.Client;
using BrivaTia.Shell;

namespace BrivaTia.ViewModels;

/// <summary>
/// The whole window's state: which section is showing, what this
/// computer is doing, and the two lists. Every change comes from the
/// Core's events and lands on the UI thread -- the window renders what
/// this holds and never polls.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly IBeamService _service;
    private bool _refreshPending;
    private bool _keyStoreWaiting;

    /// <summary>
    /// The service this build proposes on first run, or null for a
    /// self-hosting build that has none.
    /// </summary>
    private readonly string? _pairingServiceUrl;
    private Section _section;

    public DevicesViewModel Devices { get; } = new();
    public TransfersViewModel Transfers { get; } = new();

    private TrayState _tray = TrayState.Idle;
    private string _thisComputerStatus = DevicesViewModel.ThisComputerReach(null);

    private CorePhase _core = CorePhase.Stopped;

    private BeamError? _coreError;

    /// <summary>Settings are edited in the app, so the app keeps a copy.</summary>
    private BeamSettings? _settings;

    /// <summary>
    /// Router support for mapping a port, asked of the Core. Until
    /// answered the answer is no.
    /// </summary>
    private bool _portMappingSupported;

    /// <param name="pairingServiceUrl">
    /// The service this build proposes on first run, or null. Held apart
    /// from the settings because it is only applied when the settings
    /// name no service yet.
    /// </param>
    public MainViewModel(IBeamService service, string? pairingServiceUrl = null)
    {
        _service = service;
        _pairingServiceUrl = pairingServiceUrl;

        _service.StateChanged += OnServiceChanged;
        _service.StatusChanged += OnServiceChanged;
        _service.ActivityChanged += OnServiceChanged;
        _service.DevicesChanged += OnServiceChanged;
        _service.NearbyChanged += OnServiceChanged;
        _service.TransferUpdated += OnServiceChanged;
        _service.ReachabilityChanged += OnServiceChanged;
        _service.ConnectUpdated += OnServiceChanged;
        _service.QueueChanged += OnServiceChanged;
        // Handlers run in the order they were attached. OnServiceChanged only posts, so Note
        // always runs on the raising thread before the refresh that this update triggers.
        _service.TransferUpdated += OnTransferNoted;
        _service.PortMappingChanged += OnPortMapping;
        // The Core's own statement that it is waiting on key storage --
        // asked of it, not inferred from how long it has been starting.
        _service.KeyStoreWaiting += OnKeyStoreWaiting;

        // The handlers are attached before this first refresh, so a change that lands in between
        // still schedules another refresh.
        Refresh();
    }

    /// <summary>The Core's service this ViewModel observes.</summary>
    public IBeamService Service => _service;

    public TrayState Tray
    {
        get => _tray;
        private set => Set(ref _tray, value);
    }

    public Section Section
    {
        get => _section;
        set => Set(ref _section, value);
    }

    /// <summary>
    /// This computer's own status, phrased for people rather than as the
    /// bare state name.
    /// </summary>
    public string ThisComputerStatus
    {
        get => _thisComputerStatus;
        private set => Set(ref _thisComputerStatus, value);
    }

    /// <summary>
    /// Where the Core stands.
    /// </summary>
    public CorePhase Core
    {
        get => _core;
        private set => Set(ref _core, value);
    }

    /// <summary>
    /// Why the Core is not running.
    /// </summary>
    public BeamError? CoreError
    {
        get => _coreError;
        private set => Set(ref _coreError, value);
    }

    /// <summary>
    /// The Core is running and allowed to run -- whether the window's
    /// actions should be enabled.
    /// </summary>
    public bool IsReady => Core == CorePhase.Ready;

    /// <summary>
    /// The Core's settings.
    /// </summary>
    /// <remarks>
    /// Held in the ViewModel because the window edits them. A change is
    /// saved back over this copy.
    /// </remarks>
    public BeamSettings? Settings
    {
        get => _settings;
        private set => Set(ref _settings, value);
    }

    /// <summary>
    /// Loads the Core's settings, proposing this build's pairing service
    /// when none is set yet.
    /// </summary>
    public async Task LoadSettingsAsync()
    {
        try
        {
            BeamSettings loaded = await _service.GetSettingsAsync();
            // A service the settings already name is never overwritten. Whitespace counts as none.
            if (_pairingServiceUrl != null &&
                string.IsNullOrWhiteSpace(loaded.PairingServiceUrl))
            {
                // The Core's returned copy replaces the loaded one, so Settings holds what was
                // actually saved.
                loaded = await _service.UpdateSettingsAsync(
                    new SettingsChange { PairingServiceUrl = _pairingServiceUrl });
            }
            // This is reached only if both calls succeed. On failure Settings keeps its previous
            // value, which is null on first load.
            Settings = loaded;
        }
        catch (BeamException)
        {
            // The settings stay unloaded; the window still opens.
        }
    }

    /// <summary>
    /// Persists a change and republishes the copy confirmed back.
    /// </summary>
    /// <remarks>
    /// Returns the copy the Core confirmed.
    /// </remarks>
    public async Task<BeamSettings> ChangeSettingsAsync(SettingsChange change)
    {
        // Unlike loading, a failure here propagates to the caller and Settings is left unchanged.
        BeamSettings saved = await _service.UpdateSettingsAsync(change);
        Settings = saved;
        return saved;
    }

    /// <summary>Whether the router supports port mapping at all.</summary>
    public bool PortMappingSupported
    {
        get => _portMappingSupported;
        private set => Set(ref _portMappingSupported, value);
    }

    /// <summary>
    /// Whether a router has ever confirmed a mapping this session --
    /// what separates "not supported" from "closed again on quit, as
    /// asked".
    /// </summary>
    public bool PortMappingWasOn { get; private set; }

    public async Task CheckPortMappingAsync()
    {
        try
        {
            // The returned mapping is discarded. Only whether the call throws decides support.
            await _service.GetPortMappingAsync();
            PortMappingSupported = true;
        }
        catch (BeamException)
        {
            // Only BeamException means unsupported. Any other exception propagates.
            PortMappingSupported = false;
        }
    }

    private void OnPortMapping(object? sender, PortMapping mapping)
    {
        // Any state except Off or Unknown counts as confirmed. Nothing here resets the flag,
        // and it raises no notification of its own.
        if (mapping.State is not (PortMappingState.Off
                                  or PortMappingState.Unknown))
            PortMappingWasOn = true;
        // PortMapping reads through to the service and has no field for Set to compare, so it is
        // raised by hand on every event.
        Raise(nameof(PortMapping));
    }

    /// <summary>The Core's current mapping, for the footnote the window keeps.</summary>
    public PortMapping PortMapping => _service.PortMapping;

    /// <summary>Whether the Advanced page has a service to configure.</summary>
    public bool ServiceDeployed =>
        !string.IsNullOrWhiteSpace(Settings?.PairingServiceUrl);

    /// <summary>
    /// Whether a service was switched off afterwards rather than never
    /// set up: its notice was shown, and the service is not enabled.
    /// </summary>
    public bool ServiceSwitchedOff =>
        Foundation.Preferences.Shared.PairingServiceAccepted &&
        Settings?.PairingServiceEnabled != true;

    /// <summary>
    /// The one rule Send and the window's buttons both use -- the Core is
    /// ready and there is a device to send to.
    /// </summary>
    public bool CanSend => IsReady && Devices.HasDevices;

    public event Action? Changed;

    /// <summary>
    /// Asks the window to open its pairing panel.
    /// </summary>
    public event Action? AddDeviceRequested;

    /// <summary>Asks to add a device -- declined while the Core is not accepting.</summary>
    public void AddDevice()
    {
        if (IsReady) AddDeviceRequested?.Invoke();
    }

    /// <summary>
    /// Asks the window to open the picker, for files or for a folder.
    /// </summary>
    public event Action<bool>? SendRequested;

    public void Send(bool folder)
    {
        if (CanSend) SendRequested?.Invoke(folder);
    }

    /// <summary>
    /// Starts everything again after a failed start.
    /// </summary>
    /// <remarks>
    /// A failed attempt is swallowed, and the window reads the result
    /// from the refreshed state.
    /// </remarks>
    public async Task TryAgainAsync()
    {
        try { await _service.RestartAsync(); }
        catch (BeamException) { /* still not ready, exactly as before */ }
        // This runs whether or not the restart threw, so the window always sees the state after
        // the attempt.
        Refresh();
        // A failed start loaded no settings; a try that reaches Ready loads them, as App's start does.
        if (!IsReady) return;
        await LoadSettingsAsync();
        await CheckPortMappingAsync();
    }

    /// <summary>
    /// Runs a command over every transfer matching the predicate.
    /// </summary>
    /// <remarks>
    /// The matching set is copied first: a command changes the transfer
    /// list, and enumerating that list while it moves is the thing this
    /// loop exists not to do.
    /// </remarks>
    private async Task ForEachAsync(
        Func<TransferInfo, bool> which, Func<string, CancellationToken, Task> command)
    {
        // Commands run one at a time, without cancellation. A failure skips that transfer and the
        // rest still run.
        foreach (var transfer in _service.Transfers.Where(which).ToList())
            try { await command(transfer.TransferId, CancellationToken.None); }
            catch (BeamException) { /* it was already out of reach */ }
    }

    /// <summary>Where an event about this transfer belongs on screen.</summary>
    public static Section SectionOf(TransferList list) => list switch
    {
        TransferList.Active => Section.Active,
        TransferList.Queued => Section.Queued,
        TransferList.Completed => Section.Completed,
        _ => Section.NeedsAttention,
    };

    /// <summary>
    /// Hands every transfer update to the Transfers board to remember.
    /// </summary>
    private void OnTransferNoted(object? sender, TransferInfo transfer) =>
        TransfersViewModel.Note(transfer);

    /// <summary>
    /// Answers the Core's own statement that it is waiting on key storage.
    /// </summary>
    /// <remarks>
    /// Only honoured while the Core is starting.
    /// </remarks>
    private void OnKeyStoreWaiting(object? sender, string backend)
    {
        // A wait reported in any other state is dropped. PhaseOf clears the flag on every state
        // but Starting, so a stale report could not survive anyway.
        if (_service.State != CoreState.Starting) return;
        _keyStoreWaiting = true;
        // This goes through the coalesced refresh and does not set Core directly, so Core still
        // changes only inside Refresh on the UI thread.
        OnServiceChanged(sender, backend);
    }

    // ViewModel is main-thread-affine: everything reads its own state on
    // the UI thread. Marshalling here keeps that contract when the service
    // raises its events from a background thread.
    private void OnServiceChanged<TArgs>(object? sender, TArgs e)
    {
        // The flag is read and set on whatever thread raises the event. While a refresh is posted
        // and not yet run, later events add nothing, so a burst of events costs one refresh.
        if (_refreshPending) return; // burst coalesced into one hop
        _refreshPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before Refresh runs, so an event raised during the refresh posts a new one
            // and is not lost.
            _refreshPending = false;
            Refresh();
        }, DispatcherPriority.Background);
    }

    private CorePhase PhaseOf(CoreState state)
    {
        // Any state but Starting ends a key-storage wait, so the flag
        // cannot outlive the start it belonged to.
        if (state != CoreState.Starting) _keyStoreWaiting = false;
        return state switch
        {
            CoreState.Ready => CorePhase.Ready,
            CoreState.Starting => _keyStoreWaiting
                ? CorePhase.KeyStoreWaiting
                : CorePhase.Starting,
            CoreState.Restarting => CorePhase.Restarting,
            CoreState.Failed => CorePhase.Failed,
            _ => CorePhase.Stopped,
        };
    }

    /// <summary>
    /// This mirrors the constructor one for one. A refresh that is already posted still runs after
    /// this.
    /// </summary>
    public void Dispose()
    {
        _service.StateChanged -= OnServiceChanged;
        _service.StatusChanged -= OnServiceChanged;
        _service.ActivityChanged -= OnServiceChanged;
        _service.DevicesChanged -= OnServiceChanged;
        _service.NearbyChanged -= OnServiceChanged;
        _service.TransferUpdated -= OnServiceChanged;
        _service.ReachabilityChanged -= OnServiceChanged;
        _service.ConnectUpdated -= OnServiceChanged;
        _service.QueueChanged -= OnServiceChanged;
        _service.TransferUpdated -= OnTransferNoted;
        _service.PortMappingChanged -= OnPortMapping;
        _service.KeyStoreWaiting -= OnKeyStoreWaiting;
    }
}
