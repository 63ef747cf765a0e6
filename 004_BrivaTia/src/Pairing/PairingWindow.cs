using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Platform;
using BrivaTia.ViewModels;
using BrivaTia.Views;
using System.Linq;
using static BrivaTia.Client.Resources.Strings;

namespace BrivaTia.Pairing;

/// <summary>
/// The single pairing flow window.
///
/// Every state is one pane of ONE window. The width never changes between steps. All
/// buttons sit in the footer. The window talks to the service and reacts to command
/// return values and pairing updates.
/// </summary>
public sealed class PairingWindow : Window
    {
    /// <summary>The buttons in the footer, left to right.</summary>
    public IReadOnlyList<Button> FooterButtons => _buttons;

    /// <summary>The buttons of the comparison step: no match, cancel, match.</summary>
    public IReadOnlyList<Button> CompareButtons => _compareButtons;

    /// <summary>The pane currently shown.</summary>
    public Control? Body => _body.Content as Control;

    private readonly PairingFlow _flow;
    private readonly ContentControl _body;
    private readonly DockPanel _footer;
    private readonly Border _footerBand;
    private readonly DispatcherTimer _clock;
    private DispatcherTimer? _delay;
    private Action? _tick;
    private string? _pairingId;
    private string _peerName = "";
    private Button[] _buttons = [];
    private Button[] _compareButtons = [];
    private Func<Task>? _onClose;

    /// <summary>Whether the window has been closed.</summary>
    public bool IsClosed { get; private set; }

    public PairingWindow(PairingFlow flow)
    {
        _flow = flow;
        DialogKit.Prepare(this, Get("add.title"));
        _body = new ContentControl { Focusable = false };
        _footerBand = DialogKit.Footer(out _footer);
        Content = DialogKit.Layout(_body, _footerBand);
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += OnClockTick;
        // Tunnel, so a request's Enter or Escape is answered once, before the default button sees it.
        AddHandler(KeyDownEvent, OnKey, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        Closing += OnClosing;
        Closed += OnClosed;
    }

    /// <summary>
    /// Clock the code window runs on. Real time in the product; tests set their own and
    /// ask for seconds with <see cref="Advance"/> instead of waiting minutes.
    /// </summary>
    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>Move the window's clock forward and render what the user would then see.</summary>
    internal void Advance(int seconds)
    {
        // Freezes the clock at the new time. After the first call it no longer follows real time,
        // and each further call adds to the frozen value.
        var moved = Clock() + TimeSpan.FromSeconds(seconds);
        Clock = () => moved;
        // Runs the current countdown once, so the pane shows the new remaining time, or its
        // expiry, at once.
        _tick?.Invoke();
    }

    /// <summary>Which pane this window shows.</summary>
    public PairingStep Step { get; private set; }

    /// <summary>
    /// The user has started something and no answer has come back yet. Closing now stops
    /// the pending step with the service instead of only hiding the window.
    /// </summary>
    public bool IsBusy => _body.Content is not null && Step is PairingStep.Code or PairingStep.EnterCode or PairingStep.Request or PairingStep.Compare or PairingStep.Waiting;

    /// <summary>The id of the pairing this window is about, if there is one.</summary>
    public string? PairingId => _pairingId;

    private IBeamService Service => _flow.Service;

    private void Show(PairingStep step, string title, StackPanel body, params Button[] buttons)
    {
        ShowWithLeft(step, title, body, null, buttons);
    }

    private void ShowWithLeft(PairingStep step, string title, StackPanel body, Button? left, params Button[] buttons)
    {
        Step = step;
        Title = title;
        // Every pane change drops the running countdown, stops the clock and stops the compare
        // delay. A pane that wants a countdown builds it first, keeps _tick, calls Show, then puts
        // _tick back and starts the clock.
        _tick = null;
        _clock.Stop();
        _delay?.Stop();
        _body.Content = body;
        DialogKit.FillFooter(_footer, left, buttons);
        // The left button comes first, matching the footer order from left to right.
        _buttons = left is null ? buttons : [left, .. buttons];
        _footerBand.IsVisible = _buttons.Length > 0;
    }

    private Button Cancel()
    {
        // Closing runs whatever the pane set in _onClose, so Cancel also cancels the pending step
        // with the service.
        var cancel = DialogKit.Plain(Get("common.cancel"), Close);
        cancel.IsCancel = true;
        return cancel;
    }

    /// <summary>
    /// What the service is and what nobody else sees. Shown before any host settings
    /// change — not behind a switch.
    /// </summary>
    internal static Task ServiceSheet(Window owner) => MessageDialog.AskAsync(
        owner,
        Get("service.title"),
        string.Join(Environment.NewLine + Environment.NewLine,
            Get("service.what"), Get("service.sees"), Get("service.never"), Get("service.without")),
        MessageBoxImage.Information,
        (Get("common.done"), MessageBoxResult.OK));

    private async Task TurnOnNearby()
    {
        try
        {
            await Service.UpdateSettingsAsync(new SettingsChange { LanVisible = true });
        }
        catch (BeamException e)
        {
            await MessageDialog.ShowAsync(this, ErrorText.For(e.Error), "BrivaTia", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The pane only rebuilds on entry, so it would otherwise keep showing the
        // "turn it on" button afterwards.
        if (Step == PairingStep.Add) ShowAdd();
    }

    private async Task AskAddress()
    {
        // The placeholder shows the default port.
        var text = await TextPrompt.AskAsync(this, Get("invite.address"), "", $"192.168.1.20:{DefaultPort}");
        if (text is null)
            return;
        var addresses = Addresses(text);
        if (addresses is null)
        {
            await MessageDialog.ShowAsync(this, Get("error.invitation.invalid"), "BrivaTia", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        StartAddress(addresses);
    }

    /// <summary>The port an address without one is read with.</summary>
    public const int DefaultPort = 47470;

    /// <summary>
    /// The typed address(es), or <c>null</c> when there is nothing usable there. Addresses
    /// may be separated by spaces, commas, semicolons, tabs or line breaks.
    /// </summary>
    public static IReadOnlyList<string>? Addresses(string text)
    {
        // Text that is empty or only separators gives no parts and so null.
        var parts = text.Split([' ', ',', ';', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return null;
        // One unusable part rejects the whole text rather than being skipped.
        var valid = new List<string>();
        foreach (var one in parts)
        {
            var host = one;
            var port = DefaultPort;
            // Bracketed form, for IPv6 with a port: "[fe80::1]:9000" gives host "fe80::1" and port
            // 9000, while "[::1]" alone keeps the default port. A colon with nothing after it
            // fails the parse.
            if (one.StartsWith('['))
            {
                var end = one.IndexOf(']');
                if (end < 0)
                    return null;
                host = one[1..end];
                var rest = one[(end + 1)..];
                if (rest.Length > 0 && (!rest.StartsWith(':') || !int.TryParse(rest[1..], out port)))
                    return null;
            }
            else if (one.Count(c => c == ':') == 1)
            {
                var cut = one.IndexOf(':');
                host = one[..cut];
                if (!int.TryParse(one[(cut + 1)..], out port))
                    return null;
            }
            // int.TryParse accepts zero and negatives, so the port range is checked here.
            if (!System.Net.IPAddress.TryParse(host, out var address) || port is <= 0 or > 65535)
                return null;
            var v6 = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
            // IPAddress.TryParse also accepts short IPv4 forms such as "10.1". Requiring three
            // dots keeps only the dotted four-part form.
            if (!v6 && host.Count(c => c == '.') != 3)
                return null;
            valid.Add(v6 ? $"[{address}]:{port}" : $"{address}:{port}");
        }
        return valid;
    }

    /// <summary>Why a pairing code cannot be used right now — <c>null</c> when it can.</summary>
    internal static string? ServiceGate(BeamSettings? settings)
    {
        // Unknown settings do not block here.
        if (settings is null)
            return null;
        if (string.IsNullOrWhiteSpace(settings.PairingServiceUrl))
            return Get("add.code.unavailable");
        // A service that is off blocks only once its notice has been seen. Before that, the notice
        // step turns it on.
        if (!settings.PairingServiceEnabled && Preferences.Shared.PairingServiceAccepted)
            return Get("add.code.serviceOff");
        return null;
    }

    /// <summary>
    /// Make sure the pairing service may be used: it is explained once, before anything
    /// reaches a server, and then turned on.
    /// </summary>
    private async Task WithService(Func<Task> then)
    {
        // Settings are loaded only when none are held yet. The window can close during the load,
        // and then nothing is shown.
        var settings = _flow.Model.Settings ?? await load();
        if (IsClosed)
            return;
        async Task<BeamSettings?> load()
        {
            await _flow.Model.LoadSettingsAsync();
            return _flow.Model.Settings;
        }
        var gate = ServiceGate(settings);
        if (gate is not null)
        {
            ShowFailed(gate, Get("add.code.title"));
            return;
        }
        if (!Preferences.Shared.PairingServiceAccepted)
        {
            ShowServiceNotice(then);
            return;
        }
        if (await TurnOnService(settings!))
            await then();
    }

    private void ShowServiceNotice(Func<Task> then, Action? cancelled = null)
    {
        // While the notice is up nothing is pending, so whatever an earlier pane set must not run
        // on close.
        _onClose = null;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Get("service.notice.title")));
        body.Children.Add(DialogKit.Line(Get("service.notice.text")));
        body.Children.Add(DialogKit.Line(Get("service.notice.sees"), 8));
        body.Children.Add(DialogKit.Line(Get("service.notice.direct"), 8));
        var cancel = DialogKit.Plain(Get("common.cancel"), cancelled ?? ShowAdd);
        cancel.IsCancel = true;
        var go = DialogKit.Accent(Get("service.notice.continue"), () => _ = continueAsync());
        go.IsDefault = true;
        Show(PairingStep.ServiceNotice, Get("service.notice.title"), body, cancel, go);
        async Task continueAsync()
        {
            // Marked as shown before the service is turned on. If turning it on fails, the next
            // attempt gets the gate's "service off" text instead of the notice.
            Preferences.Shared.PairingServiceAccepted = true;
            if (await TurnOnService(_flow.Model.Settings!))
                await then();
        }
    }

    /// <summary>
    /// Make sure the service is on. <c>true</c> when it is — a window that closed in the
    /// meantime is told about no failure.
    /// </summary>
    private async Task<bool> TurnOnService(BeamSettings? settings)
    {
        // Already on: no settings change is sent.
        if (settings?.PairingServiceEnabled == true)
            return true;
        try
        {
            await _flow.Model.ChangeSettingsAsync(new() { PairingServiceEnabled = true });
            return true;
        }
        catch (BeamException e)
        {
            if (!IsClosed)
                ShowFailed(ErrorText.For(e.Error), Get("add.code.title"));
            return false;
        }
    }

    private async Task GenerateCode()
    {
        PairingCode code;
        try
        {
            code = await Service.CreatePairingCodeAsync();
        }
        catch (BeamException e)
        {
            if (!IsClosed)
                ShowFailed(PairingError(e.Error), Get("code.title"));
            return;
        }
        // The window closed while the code was being made, so the code is cancelled with the
        // service rather than left open.
        if (IsClosed)
        {
            _ = Quietly(() => Service.CancelPairingCodeAsync());
            return;
        }
        // A code that has already been used by the other side must not be shown again
        // with a fresh countdown.
        var started = Service.GetPairing(code.PairingId);
        if (started?.Request is not null || started?.Verification is not null || started?.Result is not null)
            return;
        ShowCode(code);
    }

    internal void ShowCode(PairingCode code)
    {
        _pairingId = code.PairingId;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Get("code.title")));

        var frame = new DockPanel();
        var copy = DialogKit.CopyButton(() => code.Code);
        DockPanel.SetDock(copy, Dock.Right);
        frame.Children.Add(copy);
        // CodeDisplay is shown when it has text. The copy button always copies the plain Code.
        frame.Children.Add(DialogKit.Code(code.CodeDisplay.Length > 0 ? code.CodeDisplay : code.Code, code.Code));
        body.Children.Add(frame);

        // Without EndsAt, the end is counted from now using Seconds.
        Countdown(body, code.EndsAt ?? Clock() + TimeSpan.FromSeconds(code.Seconds), code.Seconds,
            left => Count("code.expires", left), ShowCodeExpired);
        // Show clears _tick, so the countdown built just above is kept here and restored after
        // Show.
        var countdown = _tick;
        body.Children.Add(DialogKit.Line(Get("code.how"), 12));
        body.Children.Add(DialogKit.Quiet(Get("code.once"), 8));
        Show(PairingStep.Code, Get("code.title"), body, Cancel());
        // Set after Show. Closing from this pane cancels the code with the service.
        _onClose = () => Service.CancelPairingCodeAsync();
        _tick = countdown;
        StartClock();
    }

    private void ShowCodeExpired()
    {
        // An expired code leaves nothing to cancel on close.
        _onClose = null;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Get("code.title")));
        body.Children.Add(DialogKit.Line(Get("code.expired")));
        var again = DialogKit.Accent(Get("code.new"), () => _ = GenerateCode());
        again.IsDefault = true;
        Show(PairingStep.Code, Get("code.title"), body, Cancel(), again);
    }

    /// <summary>
    /// A bar emptying over the time that is left, with an exact line next to it. The line
    /// is announced again at thirty, ten and five seconds remaining.
    /// </summary>
    private void Countdown(StackPanel body, DateTimeOffset end, int total, Func<int, string> text, Action expired)
    {
        // Rounded up and never below zero: 29.2 seconds left reads 30, and an end already passed
        // reads 0.
        int Left() => Math.Max(0, (int)Math.Ceiling((end - Clock()).TotalSeconds));
        var now = Left();
        // The maximum is the larger of total and the time actually left, and at least 1. The bar
        // starts full even when the end lies further out than total, and a zero total still gives
        // a usable range.
        var bar = new ProgressBar { Minimum = 0, Maximum = Math.Max(1, Math.Max(total, now)), Value = now, Height = 3, MinHeight = 3, Margin = new(0, 4, 0, 4) };
        Palette.Brush(bar, ProgressBar.ForegroundProperty, "BeamFillBrush");
        bar.IsVisible = !ReducedMotion.IsOn;
        var words = DialogKit.Quiet(text(now), 2);
        AutomationProperties.SetName(words, words.Text);
        body.Children.Add(bar);
        body.Children.Add(words);
        int announced = now;
        _tick = () =>
        {
            var left = Left();
            bar.Value = left;
            words.Text = text(left);
            // Only a crossing counts. Going from 31 to 30, or from 11 to 9, renames once. The
            // break keeps a jump from 40 to 4, which crosses all three marks, to a single
            // announcement.
            foreach (var mark in new[] { 30, 10, 5 })
                if (announced > mark && left <= mark)
                {
                    // Renaming the element lets screen readers announce the time left.
                    AutomationProperties.SetName(words, words.Text);
                    break;
                }
            // Recorded on every tick, so a mark is announced when it is crossed and not again on
            // later ticks.
            announced = left;
            if (left <= 0)
            {
                // Cleared before expired() runs, because expired usually shows a new pane and may
                // set up a countdown of its own.
                _clock.Stop();
                _tick = null;
                expired();
            }
        };
    }

    private void Countdown(StackPanel body, int seconds, Func<int, string> text, Action expired)
    {
        Countdown(body, Clock() + TimeSpan.FromSeconds(seconds), seconds, text, expired);
    }

    private void StartClock()
    {
        // Panes without a countdown leave the clock stopped.
        if (_tick is not null)
            _clock.Start();
    }

    /// <summary>A way on the add list: glyph, a bold title, one line, and the action under it.</summary>
    private static StackPanel Way(string glyph, string title, string text, Control? buttons)
    {
        var result = new StackPanel { Margin = new(16, 12, 16, 14) };
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = Ui.Icon(glyph, 16);
        icon.Margin = new(0, 0, 10, 0);
        header.Children.Add(icon);
        header.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        result.Children.Add(header);
        result.Children.Add(DialogKit.Quiet(text, 2));
        if (buttons is not null)
        {
            buttons.Margin = new(0, 10, 0, 0);
            result.Children.Add(buttons);
        }
        return result;
    }

    // --- finding the other computer by itself ------------------------------------------------

    /// <summary>Whether this window is keeping the service findable right now.</summary>
    internal bool IsFindable => _findable is not null;
    private DispatcherTimer? _findable;

    /// <summary>How long each request to be findable lasts: ten minutes.</summary>
    internal static readonly TimeSpan FindableFor = TimeSpan.FromSeconds(600);

    /// <summary>When the findable request is renewed: a minute before it runs out.</summary>
    internal static readonly TimeSpan RenewAfter = TimeSpan.FromSeconds(540);

    /// <summary>
    /// Ask the service to be findable for <see cref="FindableFor"/> — once per window, and
    /// renewed every <see cref="RenewAfter"/> while it stays open.
    /// </summary>
    internal void KeepFindable()
    {
        // Runs at most once per window, and a closed window starts nothing.
        if (_findable is not null || IsClosed)
            return;
        // The timer first fires only after RenewAfter, so the first request is sent right away
        // below. Each request lasts 600 seconds and is renewed at 540, which leaves a minute of
        // overlap.
        _findable = new DispatcherTimer { Interval = RenewAfter };
        _findable.Tick += (_, _) => RenewFindable();
        _findable.Start();
        _ = OpenFindable();
    }

    internal void RenewFindable()
    {
        if (_findable is not null)
            _ = OpenFindable();
    }

    private Task OpenFindable() => Quietly(
        () => Service.OpenPairingAsync((int)FindableFor.TotalSeconds));

    /// <summary>
    /// Stop being findable. <c>closeWindow</c> also closes the service's pairing window.
    /// </summary>
    internal Task StopFindableAsync(bool closeWindow = true)
    {
        if (_findable is not { } timer)
            return Task.CompletedTask;
        timer.Stop();
        _findable = null;
        // With closeWindow false, only the renewals stop. The last request stays in force until
        // its ten minutes run out.
        return closeWindow ? Quietly(() => Service.ClosePairingAsync()) : Task.CompletedTask;
    }

    /// <summary>
    /// Add a device: by pairing code, from the nearby list or a typed address, or with an
    /// invitation.
    /// </summary>
    internal void ShowAdd()
    {
        // Back at the list nothing is pending: no pairing id, no peer name and nothing to cancel
        // on close.
        _onClose = null;
        _pairingId = null;
        _peerName = "";

        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Get("add.title")));
        body.Children.Add(DialogKit.Quiet(Get("add.lead"), 0));

        var ways = new List<Control>();
        if (Service.SupportsPairingCode)
        {
            var gate = ServiceGate(_flow.Model.Settings);
            var generate = DialogKit.Accent(Get("add.code.generate"), () => WithService(GenerateCode));
            var enter = DialogKit.Plain(Get("add.code.enter"), () => WithService(() =>
            {
                ShowEnterCode();
                return Task.CompletedTask;
            }));
            // Both code buttons follow the gate, and the reason is shown under them in the caution
            // colour.
            generate.IsEnabled = enter.IsEnabled = gate is null;
            var card = Way(Icons.Key, Get("add.code.title"), Get("add.code.text"),
                Ui.Buttons(generate, enter));
            if (gate is not null)
            {
                var why = DialogKit.Quiet(gate, 8);
                Palette.Brush(why, TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");
                card.Children.Add(why);
            }
            card.Children.Add(DialogKit.Quiet(Get("add.code.note"), 8));
            card.Children.Add(DialogKit.Link(Get("service.learnMore"), () => _ = ServiceSheet(this)));
            ways.Add(card);
        }
        var nearby = Way(Icons.Desktop, Get("add.nearby.title"), Get("add.nearby.text"), null);
        if (Service.Status?.LanVisible == true)
        {
            // Devices that are already paired are left out of the list.
            var found = Service.Nearby.Where(n => n.TrustedDeviceId is null).ToList();
            if (found.Count == 0)
                nearby.Children.Add(DialogKit.Quiet(Get("empty.nearby"), 8));
            foreach (var device in found)
            {
                var row = new DockPanel { Margin = new(0, 6, 0, 0) };
                var pair = DialogKit.Plain(Get("device.pair"), () => StartNearby(device));
                AutomationProperties.SetName(pair, $"{Get("device.pair")} {device.Name}");
                DockPanel.SetDock(pair, Dock.Right);
                row.Children.Add(pair);
                row.Children.Add(new TextBlock { Text = device.Name, VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
                nearby.Children.Add(row);
            }
        }
        else
        {
            var row = new DockPanel { Margin = new(0, 8, 0, 0) };
            var turnOn = DialogKit.Plain(Get("add.nearby.turnOn"), () => _ = TurnOnNearby());
            DockPanel.SetDock(turnOn, Dock.Right);
            row.Children.Add(turnOn);
            var off = DialogKit.Quiet(Get("add.nearby.off"));
            off.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(off);
            nearby.Children.Add(row);
        }
        var address = DialogKit.Plain(Get("invite.address.manual"), () => _ = AskAddress());
        address.HorizontalAlignment = HorizontalAlignment.Left;
        address.Margin = new(0, 10, 0, 0);
        nearby.Children.Add(address);
        ways.Add(nearby);
        ways.Add(Way(Icons.Mail, Get("add.invitation.title"), Get("add.invitation.text"), Ui.Buttons(
            DialogKit.Plain(Get("device.createInvitation"), ShowInvitation),
            DialogKit.Plain(Get("add.invitation.paste"), ShowPasteInvitation))));

        var list = Ui.Card([.. ways]);
        list.Margin = new(0, 16, 0, 0);
        body.Children.Add(list);
        Show(PairingStep.Add, Get("add.title"), body, Cancel());
    }

    /// <summary>The waiting pane, with a status line under the progress bar.</summary>
    internal void ShowWaiting(string status)
    {
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(_peerName.Length > 0 ? Format("enter.waiting", _peerName) : Get("state.awaitingApproval")));
        var bar = new ProgressBar { IsIndeterminate = !ReducedMotion.IsOn, Height = 3, MinHeight = 3, Margin = new(0, 8, 0, 8) };
        Palette.Brush(bar, ProgressBar.ForegroundProperty, "BeamFillBrush");
        body.Children.Add(bar);
        var line = DialogKit.Quiet(status, 0);
        AutomationProperties.SetName(line, status);
        body.Children.Add(line);
        // The id is taken at this moment. Before the service has returned one, closing has nothing
        // to decline. Each update rebuilds this pane and takes the id again.
        var id = _pairingId;
        _onClose = () => id is null ? Task.CompletedTask : Service.ConfirmPairingAsync(id, false);
        Show(PairingStep.Waiting, Get("add.title"), body, Cancel());
    }

    private static string StatusOf(PairingState state) => state switch
    {
        PairingState.AwaitingPairingApproval => Get("state.awaitingApproval"),
        PairingState.VerifyingDeviceIdentity => Get("state.verifyingIdentity"),
        _ => Get("state.connecting"),
    };

    /// <summary>A progress update for the pairing this window is waiting on.</summary>
    internal void OnUpdate(PairingUpdate update)
    {
        // Updates for another pairing, or ones arriving after the window has left the waiting
        // pane, are ignored. Results go through ShowResult.
        if (update.PairingId != _pairingId || Step != PairingStep.Waiting)
            return;
        if (update.State is PairingState.Connecting or PairingState.AwaitingPairingApproval or PairingState.VerifyingDeviceIdentity)
            ShowWaiting(StatusOf(update.State));
    }

    /// <summary>A new code for the pairing whose code is on screen.</summary>
    internal void OnCode(PairingCode code)
    {
        if (code.PairingId == _pairingId && Step == PairingStep.Code)
            ShowCode(code);
    }

    /// <summary>The other side's name, once known, for the waiting pane's heading.</summary>
    internal void OnPeer(PairingPeer peer)
    {
        if (peer.PairingId != _pairingId || peer.PeerName.Length == 0)
            return;
        _peerName = peer.PeerName;
        if (Step == PairingStep.Waiting)
            ShowWaiting(StatusOf(Service.GetPairing(peer.PairingId)?.State ?? PairingState.Connecting));
    }

    /// <summary>
    /// A computer seen on the nearby list: the same pairing request the add list ends in,
    /// without anyone typing an address first.
    /// </summary>
    internal void StartNearby(NearbyDevice device)
    {
        // The name is set before ShowWaiting so the heading names the device. The id is cleared so
        // updates and close actions from an earlier pairing no longer match.
        _peerName = device.Name;
        _pairingId = null;
        ShowWaiting(Get("state.connecting"));
        _ = Start(() => Service.PairWithNearbyAsync(device.ShortId));
    }

    /// <summary>A typed or remembered address: asked once, contacted directly.</summary>
    internal void StartAddress(IReadOnlyList<string> addresses)
    {
        // The first address is shown as the name until the pairing gives a real one.
        _peerName = addresses.Count > 0 ? addresses[0] : "";
        _pairingId = null;
        ShowWaiting(Get("state.connecting"));
        _ = Start(() => Service.PairWithAddressAsync(addresses));
    }

    /// <summary>
    /// Pair a known device again: over its last seen or known addresses, or with a fresh
    /// invitation shown as text when no address is known.
    /// </summary>
    internal void StartRepair(DeviceItem device)
    {
        _peerName = device.Name;
        _pairingId = null;
        // A last seen address is tried on its own, and the known addresses are used only without
        // one. With no address at all, an invitation valid for 3600 seconds is made instead.
        var addresses = device.SeenAddress is { } last ? (IReadOnlyList<string>)[last] : device.Addresses;
        var way = addresses.Count > 0 ? RepairWay.ByAddresses(addresses) : RepairWay.CreateInvitation(3600);
        ShowWaiting(Get("state.connecting"));
        _ = Repair(device.Id, way);
    }

    private async Task Repair(string deviceId, RepairWay way)
    {
        RepairResult result;
        try
        {
            result = await Service.RepairDeviceAsync(deviceId, way);
        }
        catch (BeamException e)
        {
            if (!IsClosed)
                ShowFailed(ErrorText.For(e.Error, _peerName));
            return;
        }
        var text = result.InvitationText;
        if (!string.IsNullOrEmpty(text))
        {
            if (!IsClosed)
                ShowInvitationText(new Invitation { Text = text, Seconds = result.Seconds }, result.Seconds ?? 3600);
            return;
        }
        if (result.PairingId is { } id)
            Started(id);
    }

    /// <summary>Explain the service first, then close this window and go on.</summary>
    internal void ShowServiceNoticeFor(Func<Task> then)
    {
        // Continuing closes this window before the action runs. Cancelling closes it too, instead
        // of going back to the add list.
        ShowServiceNotice(async () =>
        {
            Close();
            await then();
        }, Close);
    }

    private async Task Start(Func<Task<string>> pair)
    {
        string id;
        try
        {
            id = await pair();
        }
        catch (BeamException e)
        {
            if (!IsClosed)
                ShowFailed(ErrorText.For(e.Error, _peerName));
            return;
        }
        Started(id);
    }

    /// <summary>
    /// A pairing has an id now — wait for it. If the window is already shut, the pairing
    /// is declined quietly instead.
    /// </summary>
    private void Started(string id)
    {
        // The window closed while the request was in flight, so the pairing is declined rather
        // than left with nothing to answer it.
        if (IsClosed)
        {
            _ = Quietly(() => Service.ConfirmPairingAsync(id, false));
            return;
        }
        _pairingId = id;
        // The service may already hold a later step of this pairing; open there instead of
        // waiting for an update that may not come.
        var pairing = Service.GetPairing(id);
        if (pairing?.Result is { } earlier)
        {
            ShowResult(earlier);
            return;
        }
        // A verification already held is shown unless the window is on compare. Without one, the
        // waiting pane shows the held state unless the window is on compare or done.
        if (pairing?.Verification is { } shown && Step is not PairingStep.Compare)
            ShowCompare(shown);
        else if (pairing?.Verification is null && Step is not (PairingStep.Compare or PairingStep.Done))
            ShowWaiting(StatusOf(pairing?.State ?? PairingState.Connecting));
    }

    /// <summary>
    /// The other computer is asking this one to pair. The request shows who is asking,
    /// which system they use and their certificate's fingerprint; declining is the default
    /// and happens by itself when the approval time runs out.
    /// </summary>
    internal void ShowRequest(PairingRequest request)
    {
        _pairingId = request.PairingId;
        _peerName = request.PeerName;

        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Format("request.title", request.PeerName)));
        var os = DevicesViewModel.OsText(request.PeerOs);
        var card = Ui.Card(
            Ui.Row(Get("request.name"), null, Value(request.PeerName), null),
            Ui.Row(Get("request.os"), null, Value(os.Length > 0 ? os : Get("device.os.unknown")), null),
            Ui.Row(Get("request.fingerprint"), null, Value(DialogKit.ShortFingerprint(request.Fingerprint), monospace: true), null));
        card.Margin = new(0, 4, 0, 0);
        body.Children.Add(card);
        body.Children.Add(DialogKit.Line(Get("request.text"), 12));
        // A missing or non-positive approval window falls back to 60 seconds, and running out
        // declines.
        Countdown(body, request.ApprovalWindowSecs > 0 ? request.ApprovalWindowSecs : 60,
            left => Count("request.window", left), () => _ = Answer(false));

        // Kept across Show, which clears _tick, and restored below.
        var tick = _tick;
        // Decline is both the default and the cancel button, so Enter and Escape decline. Focus
        // also starts here.
        var no = DialogKit.Accent(Get("request.reject"), () => _ = Answer(false));
        no.IsDefault = true;
        no.IsCancel = true;
        var yes = DialogKit.Plain(Get("request.approve"), () => _ = Answer(true));
        // Approve is passed first, so it sits to the left of decline in the footer.
        Show(PairingStep.Request, Format("request.title", request.PeerName), body, yes, no);

        var id = request.PairingId;
        // Closing the request without an answer declines it.
        _onClose = () => Service.ApprovePairingAsync(id, false);
        _tick = tick;
        StartClock();
        Activate();
        no.Focus();
    }

    private static Control Value(string text, bool monospace = false)
    {
        var value = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 240,
            TextAlignment = Avalonia.Media.TextAlignment.Right };
        if (monospace)
            value.FontFamily = Ui.Monospace;
        Palette.Brush(value, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return value;
    }

    internal async Task Answer(bool approve)
    {
        var id = _pairingId;
        // Answers only once. After approving, the pane is no longer Request, so a second click or
        // the countdown stops here.
        if (id is null || Step != PairingStep.Request)
            return;
        // Cleared first so closing during the call does not send another answer.
        _onClose = null;
        // Declining keeps the Request pane during the call. Stopping the clock keeps the countdown
        // from sending a second decline meanwhile.
        _clock.Stop();
        if (approve)
            ShowWaiting(Get("state.verifyingIdentity"));
        try
        {
            await Service.ApprovePairingAsync(id, approve);
        }
        catch (BeamException e)
        {
            if (!IsClosed)
                ShowFailed(ErrorText.For(e.Error, _peerName));
            return;
        }
        // A decline closes the window only after the service has taken it.
        if (!approve)
            Close();
    }

    /// <summary>The proof screen. No default button for a while after it appears.</summary>
    internal void ShowCompare(PairingVerification verify)
    {
        _pairingId = verify.PairingId;
        _peerName = verify.PeerName;

        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Format("pair.title", verify.PeerName)));
        body.Children.Add(DialogKit.Line(Get("pair.text")));
        body.Children.Add(DialogKit.Code(verify.CodeDisplay.Length > 0 ? verify.CodeDisplay : verify.Code, verify.Code));

        var details = new StackPanel { Margin = new(0, 8, 0, 0), Children =
        {
            DialogKit.Fingerprint(Get("pair.fingerprint.this"), Service.Status?.Fingerprint ?? ""),
            DialogKit.Fingerprint(Format("pair.fingerprint.other", verify.PeerName), verify.Fingerprint),
        } };
        body.Children.Add(Ui.Expander(Get("pair.details"), details, false));
        body.Children.Add(DialogKit.Quiet(Get("pair.warning"), 8));

        var noMatch = DialogKit.Plain(Get("pair.noMatch"), () => _ = Confirm(false));
        var cancel = Cancel();
        var match = DialogKit.Accent(Get("pair.match"), () => _ = Confirm(true));
        ShowWithLeft(PairingStep.Compare, Format("pair.title", verify.PeerName), body, noMatch, cancel, match);

        _compareButtons = [noMatch, cancel, match];
        var id = verify.PairingId;
        _onClose = () => Service.ConfirmPairingAsync(id, false);
        // "Match" becomes the default button only after two seconds.
        var delay = _delay = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        delay.Tick += (_, _) =>
        {
            delay.Stop();
            // Checked again because the pane may have changed before the tick.
            if (Step == PairingStep.Compare)
                match.IsDefault = true;
        };
        delay.Start();
        Activate();
    }

    internal async Task Confirm(bool matches)
    {
        var id = _pairingId;
        if (id is null)
            return;
        // Cleared before the call. A match then installs its own decline in ShowConfirmed, while
        // no match leaves nothing to run on close.
        _onClose = null;
        // The waiting pane appears before the service answers.
        if (matches)
            ShowConfirmed();
        try
        {
            await Service.ConfirmPairingAsync(id, matches);
        }
        catch (BeamException e)
        {
            if (!IsClosed)
                ShowFailed(ErrorText.For(e.Error, _peerName));
            return;
        }
        // Saying the codes do not match ends on the failed step.
        if (!matches && !IsClosed)
            ShowFailed(Get("pair.failed.text"), Get("pair.failed.title"));
    }

    private void ShowConfirmed()
    {
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Format("pair.waiting", _peerName)));
        var bar = new ProgressBar { IsIndeterminate = !ReducedMotion.IsOn, Height = 3, MinHeight = 3, Margin = new(0, 8, 0, 0) };
        Palette.Brush(bar, ProgressBar.ForegroundProperty, "BeamFillBrush");
        body.Children.Add(bar);
        Show(PairingStep.Confirmed, Format("pair.title", _peerName), body, Cancel());
        // Closing now must stop the wait, not leave the service paired behind a hidden window.
        var id = _pairingId;
        _onClose = () => id is null ? Task.CompletedTask : Service.ConfirmPairingAsync(id, false);
    }

    /// <summary>
    /// The terminal screen. A result is only shown when it belongs to this window's
    /// pairing and no final step is on screen yet.
    /// </summary>
    internal void ShowResult(PairingResult result)
    {
        // Results for another pairing, or arriving while no pairing is known, are dropped. A
        // finished or failed pane is never replaced.
        if (_pairingId is null || result.PairingId != _pairingId)
            return;
        if (Step is PairingStep.Done or PairingStep.Failed)
            return;
        _onClose = null;
        if (result.Ok)
        {
            // The device's display name is used when it has text.
            var name = result.Device?.DisplayName is { Length: > 0 } n ? n : _peerName;
            var body = DialogKit.Column();
            body.Children.Add(DialogKit.Heading(Format("pair.done.title", name)));
            body.Children.Add(DialogKit.Line(Get("pair.done.text")));
            var done = DialogKit.Accent(Get("common.done"), Close);
            done.IsDefault = true;
            done.IsCancel = true;
            Show(PairingStep.Done, Format("pair.done.title", name), body, done);
            Activate();
            return;
        }
        // An expired code while the code pane is still up offers a new code instead of a failure.
        if (result.Error?.Code == "code_expired" && Step == PairingStep.Code)
        {
            ShowCodeExpired();
            return;
        }
        ShowFailed(result.Error is { } error ? PairingError(error) : Get("pair.failed.text"), Get("pair.failed.title"));
    }

    private string Peer => _peerName.Length > 0 ? _peerName : Get("pair.otherComputer");

    /// <summary>What a pairing failure says to the user.</summary>
    private string PairingError(BeamError error) => error.Code switch
    {
        "pairing_rejected" => Format("enter.rejected", Peer),
        "timeout" => Format("enter.noAnswer", Peer),
        "cancelled_by_peer" or "cancelled" => _peerName.Length > 0 ? Format("error.pairing.cancelled", _peerName) : Get("state.cancelled"),
        "unreachable" => Get("error.pairing.noPath"),
        "code_expired" => Get("code.expired"),
        "rate_limited" => ErrorText.TooManyAttempts(),
        "not_supported" or "pairing_service_unavailable" => Get("error.service.unreachable"),
        _ => ErrorText.For(error, _peerName),
    };

    /// <summary>The one stable final failure step, whatever the stage it came from.</summary>
    internal void ShowFailed(string text, string? title = null)
    {
        _onClose = null;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(title ?? Get("pair.failed.title")));
        body.Children.Add(DialogKit.Line(text));
        // Done is both default and cancel, so Enter and Escape both close.
        var done = DialogKit.Accent(Get("common.done"), Close);
        done.IsDefault = true;
        done.IsCancel = true;
        Show(PairingStep.Failed, title ?? Get("pair.failed.title"), body, done);
    }

    /// <summary>The invitation pane: the token as text, with an expiry that redraws it.</summary>
    internal void ShowInvitation() => _ = MakeInvitation(3600);

    private async Task MakeInvitation(int seconds)
    {
        Invitation invitation;
        try
        {
            invitation = await Service.CreateInvitationAsync(seconds);
        }
        catch (BeamException e)
        {
            if (!IsClosed)
                ShowFailed(ErrorText.For(e.Error), Get("invite.title"));
            return;
        }
        if (!IsClosed)
            ShowInvitationText(invitation, seconds);
    }

    private void ShowInvitationText(Invitation invitation, int seconds)
    {
        _onClose = null;
        // Renewals stop here, but the service's pairing window is left open.
        _ = StopFindableAsync(closeWindow: false);
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Get("invite.title")));
        body.Children.Add(DialogKit.Line(Get("invite.text")));
        // Choosing another expiry makes a new invitation.
        var expiry = Ui.Choice([
            (Get("invite.expires.10m"), 600),
            (Get("invite.expires.1h"), 3600),
            (Get("invite.expires.1d"), 86400),
        ], seconds, chosen =>
        {
            // Picking the current value again makes no new invitation. Any other value replaces
            // this pane once the new invitation arrives.
            if (chosen != seconds)
            {
                _ = MakeInvitation(chosen);
            }
        }, 140);
        var setting = Ui.Card(Ui.Row(Get("invite.expires"), null, expiry, null));
        setting.Margin = new(0, 12, 0, 12);
        body.Children.Add(setting);
        // Selectable, so the invitation can also be copied by hand.
        var text = Ui.Selectable(invitation.Text, 12, true, Ui.Monospace);
        AutomationProperties.SetName(text, Get("invite.title"));
        body.Children.Add(DialogKit.GreyBox(new ScrollViewer { Content = text, MaxHeight = 160 }));
        body.Children.Add(DialogKit.Quiet(Get("invite.footer"), 12));

        var copy = DialogKit.CopyButton(() => invitation.Text, Get("invite.copy"));
        copy.MinWidth = 96;
        var done = DialogKit.Accent(Get("common.done"), Close);
        done.IsCancel = true;
        Show(PairingStep.Invitation, Get("invite.title"), body, copy, done);
    }

    /// <summary>Paste an invitation text or start pairing from a typed address.</summary>
    internal void ShowPasteInvitation()
    {
        _onClose = null;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Get("add.invitation.title")));
        body.Children.Add(DialogKit.Line(Get("add.invitation.text")));
        var field = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 100, FontFamily = Ui.Monospace,
            FontSize = 12, PlaceholderText = Get("add.invitation.placeholder"), Margin = new(0, 12, 0, 0) };
        AutomationProperties.SetName(field, Get("add.invitation.placeholder"));
        body.Children.Add(field);
        var paste = DialogKit.Plain(Get("common.paste"), () => PasteInto(field));
        paste.HorizontalAlignment = HorizontalAlignment.Left;
        paste.Margin = new(0, 8, 0, 0);
        body.Children.Add(paste);
        var error = DialogKit.ErrorLine();
        body.Children.Add(error);
        // The real handler is attached below as Click, because it is asynchronous and writes to
        // the error line. Continue is not the default button here, because the field accepts
        // Return for line breaks.
        var go = DialogKit.Accent(Get("enter.continue"), () => { });
        go.IsEnabled = false;
        field.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty)
                return;
            go.IsEnabled = !string.IsNullOrWhiteSpace(field.Text);
            error.IsVisible = false;
        };
        go.Click += async (_, _) =>
        {
            var text = (field.Text ?? "").Trim();
            // A guest address cannot be used for pairing; say what is needed instead.
            if (text.StartsWith("beamguest1", StringComparison.OrdinalIgnoreCase))
            {
                error.Text = Get("guest.wrongPurpose");
                error.IsVisible = true;
                return;
            }
            // Disabled during the call and enabled again only on failure.
            go.IsEnabled = false;
            string pairingId;
            try
            {
                // Order matters. Text containing "beam1" is sent as an invitation. Otherwise, text
                // that reads as addresses is dialled. Anything else is still sent as an
                // invitation, so the service reports what is wrong with it.
                pairingId = text.Contains("beam1", StringComparison.Ordinal)
                    ? await Service.PairWithInvitationAsync(text)
                    : Addresses(text) is { } dialled ? await Service.PairWithAddressAsync(dialled)
                    : await Service.PairWithInvitationAsync(text);
            }
            catch (BeamException e)
            {
                // An invitation that ran out is reported as expired.
                error.Text = e.Code is "pairing_closed" or "expired"
                    ? Get("error.invitation.expired")
                    : e.Code == "invalid_request"
                        ? Get("error.invitation.invalid")
                        : PairingError(e.Error);
                error.IsVisible = true;
                go.IsEnabled = true;
                return;
            }
            Started(pairingId);
        };
        Show(PairingStep.PasteInvitation, Get("add.invitation.title"), body, Cancel(), go);
        field.Focus();
    }

    /// <summary>Enter a code shown on the other computer.</summary>
    internal void ShowEnterCode()
    {
        _onClose = null;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Get("enter.title")));
        body.Children.Add(DialogKit.Line(Get("enter.text")));
        // Monospace and large, so the code is easy to read back while typing.
        var field = new TextBox { FontFamily = Ui.Monospace, FontSize = 20 };
        AutomationProperties.SetName(field, Get("enter.title"));
        var paste = DialogKit.Plain(Get("common.paste"), () => PasteInto(field));
        paste.Margin = new(8, 0, 0, 0);
        DockPanel.SetDock(paste, Dock.Right);
        var frame = new DockPanel { Margin = new(0, 12, 0, 0), Children =
        {
            paste,
            field,
        } };
        body.Children.Add(frame);

        var error = DialogKit.ErrorLine();
        body.Children.Add(error);

        var go = DialogKit.Accent(Get("enter.continue"), () => { });
        go.IsDefault = true;
        go.IsEnabled = false;
        // Counts only letters and digits, so separators are ignored: "ABC-123" counts 6 and
        // enables Continue.
        int LettersAndDigits() => (field.Text ?? "").Count(char.IsLetterOrDigit);
        field.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty)
                return;
            go.IsEnabled = field.IsEnabled && LettersAndDigits() >= 6;
            error.IsVisible = false;
        };
        go.Click += async (_, _) =>
        {
            go.IsEnabled = false;
            try
            {
                // The trimmed text is sent with its separators. The count above only decides the
                // button.
                var id = await Service.PairWithCodeAsync((field.Text ?? "").Trim());
                Started(id);
            }
            catch (BeamException e)
            {
                error.Text = e.Code switch
                {
                    "rate_limited" => ErrorText.TooManyAttempts(),
                    "pairing_service_off" => Get("error.service.off"),
                    "not_supported" or "pairing_service_unavailable" or "unreachable" or "timeout" =>
                        Get("error.service.unreachable"),
                    _ => Get("error.code.invalid"),
                };
                error.IsVisible = true;
                // After rate limiting the field stays disabled on this pane, which also keeps
                // Continue off.
                field.IsEnabled = e.Code != "rate_limited";
                go.IsEnabled = field.IsEnabled && LettersAndDigits() >= 6;
            }
        };
        Show(PairingStep.EnterCode, Get("enter.title"), body, Cancel(), go);
        field.Focus();
    }

    private async Task PasteInto(TextBox field)
    {
        var clipboard = Clipboard;
        // Without a clipboard the button does nothing.
        if (clipboard is null)
            return;
        try
        {
            // The pasted text is trimmed. Setting Text raises the same change as typing, so the
            // buttons update.
            if (await clipboard.TryGetTextAsync() is { } text)
                field.Text = text.Trim();
        }
        catch (Exception)
        {
            // A clipboard with nothing usable in it is not an error worth telling.
        }
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // On a pairing request, Enter and Escape both decline.
        if (Step == PairingStep.Request && e.Key is Key.Escape or Key.Enter or Key.Return)
        {
            // Marked handled so the key goes no further. Both keys decline.
            e.Handled = true;
            _ = Answer(false);
        }
    }

    private void OnClockTick(object? sender, EventArgs e)
    {
        _tick?.Invoke();
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Both timers stop so no tick runs on a closing window.
        _clock.Stop();
        _delay?.Stop();
        // Findable is given up, and the service's pairing window is closed.
        _ = StopFindableAsync(true);
        var onClose = _onClose;
        if (onClose is not null)
        {
            // Cleared before running, so the pending step is cancelled at most once. Its failure
            // is not shown.
            _onClose = null;
            _ = Quietly(onClose);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Set only once closing is complete. Asynchronous steps check it when they resume, to skip
        // drawing and, where it applies, to withdraw what they started.
        IsClosed = true;
    }

    /// <summary>Run a service call whose failure is not worth telling the user.</summary>
    private static async Task Quietly(Func<Task> action)
    {
        // Only BeamException is swallowed. Any other exception still ends the returned task in
        // failure.
        try { await action(); }
        catch (BeamException) { }
    }
    }
