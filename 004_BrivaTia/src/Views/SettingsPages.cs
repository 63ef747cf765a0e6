/*
 * Builds the settings window's content. Config lists the sections, texts, app details and links,
 * and each section's page is built by a method that reads the model's current settings every time
 * it runs. Settings that belong to the Service go through Change, which awaits the model and
 * rebuilds the page with a warning when the Service refuses. Local preferences and autostart are
 * written directly and are never sent. The static helpers turn the port mapping state into lines
 * of text, and convert limit fields between whole units and bytes.
 */
using System.Globalization;
using System.Net;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BrivaTia.Foundation;
using BrivaTia.Client.Resources;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BelsaRel.SettingsKit;
using BrivaTia.Client;
using BrivaTia.Pairing;
using BrivaTia.Platform;
using BrivaTia.ViewModels;

namespace BrivaTia.Views;

/// <summary>
/// One settings page per section, all built from the shared Kit primitives. Every Service setting
/// is sent to the Service and waited on; the live values read from the model, so whatever the
/// Service keeps is what the window shows.
/// </summary>
public sealed class SettingsPages(MainViewModel model)
{
    /// <summary>
    /// One unit of the speed limit fields: typing 10 stores 10 * 1 000 000 = 10 000 000 in
    /// SendLimitBps or ReceiveLimitBps.
    /// </summary>
    internal const long Mbps = 1_000_000L;
    /// <summary>
    /// One unit of the auto-accept size fields: typing 10 stores 10 * 1 048 576 = 10 485 760 bytes.
    /// </summary>
    internal const long MB = 1024L * 1024L;
    /// <summary>
    /// The model is the only place the pages read Service values from, and the only way they send
    /// changes to the Service.
    /// </summary>
    private readonly MainViewModel _model = model;

    /// <summary>Test hook: capture which web URL a button opens instead of handing it to the OS.</summary>
    internal static Action<string>? OpenUrlForTests { get; set; }

    /// <summary>
    /// Strings.Culture takes precedence, and the UI culture is used only when it is null. The
    /// resulting culture name picks the language of every web page linked from the window.
    /// </summary>
    private static string Language => (Strings.Culture ?? CultureInfo.CurrentUICulture).Name;
    /// <summary>
    /// Each web link is built from a page path plus the current language, so the links follow a
    /// language change the next time Config runs.
    /// </summary>
    private static string Web(string page) => SettingsWeb.Page(page, Language);

    /// <summary>Everything the window needs: sections, texts, app info, links.</summary>
    public SettingsConfig Config() {
        // The coffee address is computed once, because it is used both as CoffeeUrl and as an
        // entry in the link list.
        var coffee = Web("#coffee");
        // Each section's builder wraps its page method in Live, so the page is a LivePage over the
        // model and not a fixed control. The version shows the build number only when Build is
        // positive: Version "2.1" with Build 57 gives "2.1 (57)", and with Build 0 gives "2.1".
        // OpenUrl carries the test hook, so it is null unless a test has set it.
        return new SettingsConfig {
            Sections =
            [
                new("general", Strings.Get("settings.section.general"), Glyph("\uF6AA"), _ => Live(GeneralPage)),
                new("network", Strings.Get("settings.section.network"), Glyph("\uF45B"), _ => Live(NetworkPage)),
                new("transfers", Strings.Get("settings.section.transfers"), Glyph("\uF18E"), _ => Live(TransfersPage)),
                new("privacy", Strings.Get("settings.section.privacy"), Glyph("\uE790"), _ => Live(PrivacyPage)),
                SettingsAbout.Section(Strings.Get("settings.section.about"), Glyph("\uF4A4"), "about"),
            ],
            Texts = new SettingsTexts {
                Close = Strings.Get("common.close"),
                Settings = Strings.Get("settings.title"),
                Sections = Strings.Get("settings.sections"),
                Coffee = Strings.Get("menu.coffee"),
                VersionFormat = Strings.Get("about.version"),
                Links = Strings.Get("about.links"),
                Privacy = Strings.Get("settings.section.privacy"),
                PrivacyLabel = Strings.Get("about.feature.5"),
                PrivacyText = Strings.Get("settings.privacy.facts"),
            },
            App = new SettingsAppInfo {
                Icon = AppIcons.For(false),
                IconDark = AppIcons.For(true),
                Name = "BrivaTia",
                Version = AppInfo.Build > 0 ? $"{AppInfo.Version} ({AppInfo.Build})" : AppInfo.Version,
                Description = Strings.Get("about.tagline"),
                CoffeeUrl = coffee,
                Links =
                [
                    new(new Uri("https://belsarel.com/").Host, "https://belsarel.com/"),
                    new(Strings.Get("about.whatsNew"), Web("beam/whats-new")),
                    SettingsWeb.Support(Strings.Get("about.support"), Language),
                    new(Strings.Get("menu.coffee"), coffee),
                ],
                PrivacyPolicy = new(Strings.Get("about.privacy"), Web("beam/privacy")),
            },
            OpenUrl = OpenUrlForTests,
        };
    }

    /// <summary>
    /// Every section icon uses the Regular icon set.
    /// </summary>
    private static SettingsIcon Glyph(string glyph) => SettingsIcon.Glyph(glyph, Icons.Regular);

    /// <summary>A page whose content follows the Service's live values.</summary>
    private LivePage Live(Func<LivePage, Control> build) => new(_model, build);

    /// <summary>
    /// Wraps the kit's switch so that each one also gets its enabled state and an automation id in
    /// one call. The id is how UI automation finds the control. Passing enabled false is how the
    /// Service switches stay inert until settings arrive.
    /// </summary>
    private static SettingsSwitch Switch(bool on, Action<bool> changed, string id, bool enabled = true) {
        var control = SettingsUi.Switch(on, changed);
        control.IsEnabled = enabled;
        AutomationProperties.SetAutomationId(control, id);
        return control;
    }

    /// <summary>
    /// Returns the same control it was given, so an automation id can be set inline inside a larger
    /// expression.
    /// </summary>
    private static T Id<T>(T control, string id) where T : Control {
        AutomationProperties.SetAutomationId(control, id);
        return control;
    }

    /// <summary>Apply a change and wait for the Service; a refused change explains itself and the page follows the model back.</summary>
    private async Task Change(LivePage page, SettingsChange change) {
        // The page is not rebuilt on success. The live values coming back through the model are
        // what move the controls.
        try {
            await _model.ChangeSettingsAsync(change);
        }
        catch (BeamException error) {
            // ErrorText turns the Service's error into a message, which is shown as a warning over
            // the page's window before anything else happens.
            await Ask.TellAsync(Ui.WindowOf(page), ErrorText.For(error.Error), MessageBoxImage.Warning);
            // Rebuilding puts every control back on the model's values. A refused switch therefore
            // flips back instead of showing a state the Service did not accept.
            page.Rebuild();
        }
    }

    /// <summary>
    /// A text value that is applied when it is left, or when Enter is pressed in it, and not while
    /// it is being typed.
    /// </summary>
    private static SettingsTextField Field(string text, string id, double width, Action<string> save, string? placeholder = null) {
        // Trailing and leading spaces are trimmed before save sees the text.
        var field = SettingsUi.TextField(text, placeholder);
        field.Width = width;
        Id(field.Box, id);
        // Leaving the field after pressing Enter calls save twice with the same text. Every save
        // callback in this file therefore compares against the current setting and sends nothing
        // when the value is unchanged.
        field.Box.LostFocus += (_, _) => save(field.Text.Trim());
        // Only Enter applies the text. Other keys type normally and send nothing.
        field.Box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { save(field.Text.Trim()); } };
        return field;
    }

    /// <summary>
    /// Null parts are skipped, so callers can pass an optional control directly. Each part that is
    /// kept is centred vertically, with 8 pixels between parts.
    /// </summary>
    private static StackPanel Line(params Control?[] parts) {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        foreach (var part in parts) {
            if (part is not null) {
                part.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(part);
            }
        }
        return row;
    }

    /// <summary>
    /// Mixes a Service setting, the device name, with local preferences that are written straight
    /// to Preferences.Shared and never pass through Change.
    /// </summary>
    private Control GeneralPage(LivePage page) {
        var preferences = Preferences.Shared;
        var settings = _model.Settings;

        // Until the Service has sent settings, the machine name is shown and the field is
        // disabled.
        var computerName = Field(settings?.DeviceName ?? Environment.MachineName, "computerName", 220, text => {
            // The field rejects an empty name, a name over 64 characters, a name typed before
            // settings exist, and a name equal to the current one. A 65-character name sends
            // nothing, and the typed text stays in the field.
            if (text.Length <= 0 || text.Length > 64 || _model.Settings is not { } current || text == current.DeviceName) { return; }
            _ = Change(page, new() { DeviceName = text });
        });
        computerName.IsEnabled = settings is not null;

        // A local preference: flipping the switch only stores the value, and no Service round trip
        // happens.
        var keepAwake = Switch(preferences.KeepAwake, on => preferences.KeepAwake = on, "keepAwake");
        // IO and access errors from Autostart.Set are shown as a warning. Other exceptions are not
        // caught here.
        var openAtLogin = Switch(Autostart.IsEnabled, on => {
            try { Autostart.Set(on); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                _ = Ask.TellAsync(Ui.WindowOf(page), e.Message, MessageBoxImage.Warning);
            }
        }, "openAtLogin");
        // Keep running can only be changed while the tray icon is shown.
        var keepRunning = Switch(preferences.KeepRunning, on => preferences.KeepRunning = on, "keepRunning", preferences.ShowTrayIcon);
        // Turning the tray icon off disables keep running. Turning it back on re-enables it.
        // Either way the switch is reset to the stored KeepRunning value, so it shows what is
        // saved.
        var showIcon = Switch(preferences.ShowTrayIcon, on => { preferences.ShowTrayIcon = on; keepRunning.IsEnabled = on; keepRunning.IsChecked = preferences.KeepRunning; }, "showIcon");

        // The pairing notice row shows an icon and not a switch. Its automation name gives
        // assistive tools the row's label.
        var pairingNotice = Ui.Icon("\uF295", 16);
        // The name comes from the same string as the row's title.
        AutomationProperties.SetName(pairingNotice, Strings.Get("settings.notifications.pairing"));

        // The updates group is passed as null when Updater.Shared is null. The install-count group
        // is passed as null unless AppInstallCount.Started. Inside that group, the count switch
        // rebuilds the page so that the id row appears or disappears with the preference.
        return SettingsUi.Page(
            SettingsUi.Group(null, [SettingsUi.Row(Strings.Get("settings.general.name"), control: computerName)]),
            SettingsUi.Group(Strings.Get("power.title"),
                [SettingsUi.Row(Strings.Get("power.preventSleep"), Strings.Get("power.help"), keepAwake)],
                Strings.Get("power.honest")),
            SettingsUi.Group(Strings.Get("settings.general.tray"),
                [
                    SettingsUi.Row(Strings.Get("settings.general.showIcon"), control: showIcon),
                    SettingsUi.Row(Strings.Get("settings.general.keepRunning"), control: keepRunning),
                    SettingsUi.Row(Strings.Get("settings.general.openAtLogin"), Strings.Get("settings.general.openAtLogin.help"), openAtLogin),
                ],
                Strings.Get("settings.general.keepRunning.help"), Strings.Get("limits.asleep")),
            SettingsUi.Group(Strings.Get("settings.notifications.title"),
                [
                    SettingsUi.Row(Strings.Get("settings.notifications.pairing"), control: pairingNotice),
                    SettingsUi.Row(Strings.Get("settings.notifications.requests"),
                        control: Switch(preferences.NotifyRequests, on => preferences.NotifyRequests = on, "notifyRequests")),
                    SettingsUi.Row(Strings.Get("settings.notifications.completed"),
                        control: Switch(preferences.NotifyCompleted, on => preferences.NotifyCompleted = on, "notifyCompleted")),
                    SettingsUi.Row(Strings.Get("settings.notifications.attention"),
                        control: Switch(preferences.NotifyAttention, on => preferences.NotifyAttention = on, "notifyAttention")),
                    SettingsUi.Row(Strings.Get("settings.notifications.names"),
                        control: Switch(preferences.NotifyNames, on => preferences.NotifyNames = on, "notifyNames")),
                ]),
            Updater.Shared is { } updater ? UpdatesGroup(updater, preferences) : null,
            AppInstallCount.Started ? SettingsUi.Group(null,
                [
                    SettingsUi.Row(Strings.Get("settings.count.use"),
                        control: Switch(preferences.CountInstallation, on => { preferences.CountInstallation = on; AppInstallCount.SwitchChanged(); page.Rebuild(); }, "countInstallation")),
                    preferences.CountInstallation
                        ? SettingsUi.Row(Strings.Get("settings.count.id"), extra: new SelectableTextBlock { Text = AppInstallCount.Id })
                        : null,
                ],
                Strings.Get("settings.count.help"))
                : null,
            SettingsUi.Group(Strings.Get("about.help"),
                [
                    SettingsUi.LinkRow(new(Strings.Get("settings.general.help"), Web("beam/help"))),
                    SettingsUi.LinkRow(new(Strings.Get("menu.suggest"), Web("ideas"))),
                ]));
    }

    /// <summary>Update controls, shown only where an updater exists.</summary>
    private static Control UpdatesGroup(Updater updater, Preferences preferences) {
        // The status note starts empty. It and both buttons are handed to the updater before being
        // placed in the group.
        var status = SettingsUi.Note("", SettingsTone.Muted);
        var check = new Button { Content = Strings.Get("settings.updates.checkNow") };
        var apply = new Button { Content = Strings.Get("settings.updates.updateNow") };
        // The automatic-check switch below is a plain local preference. Only these three controls
        // go to the updater.
        updater.AttachSettings(status, check, apply);
        return SettingsUi.Group(Strings.Get("settings.updates.title"),
            [
                SettingsUi.Row(Strings.Get("settings.updates.auto"),
                    control: Switch(preferences.CheckForUpdates, on => preferences.CheckForUpdates = on, "checkForUpdates")),
                SettingsUi.Row(null, extra: Line(status, check, apply)),
            ],
            Strings.Get("settings.updates.help"));
    }

    /// <summary>
    /// Every Service control on this page is disabled while settings is null. A switch shows off
    /// and the approval window shows 60 until then.
    /// </summary>
    private Control NetworkPage(LivePage page) {
        var settings = _model.Settings;
        var ready = settings is not null;

        // Each switch sends only its own field, so one change never overwrites another setting.
        var visible = Switch(settings?.LanVisible ?? false,
            on => _ = Change(page, new() { LanVisible = on }), "lanVisible", ready);
        // When LanBrowse is null, the switch mirrors LanVisible. When both are null, it shows off.
        var browse = Switch(settings?.LanBrowse ?? settings?.LanVisible ?? false,
            on => _ = Change(page, new() { LanBrowse = on }), "lanBrowse", ready);
        // Only 30, 60, 120 and 300 have an entry. Any other value, null included, shows as 60. For
        // example 45 displays 60, and nothing is sent until the user picks an entry.
        int windowSeconds = settings?.ApprovalWindowSecs is 30 or 60 or 120 or 300
            ? settings!.ApprovalWindowSecs
            : 60;
        // The callback compares against the model's value at the moment of the pick, so selecting
        // the entry already in force sends nothing.
        var windowChoice = Ui.Choice<int>(
            [
                (Strings.Get("settings.network.approvalWindow.30s"), 30),
                (Strings.Get("settings.network.approvalWindow.60s"), 60),
                (Strings.Get("settings.network.approvalWindow.120s"), 120),
                (Strings.Get("settings.network.approvalWindow.300s"), 300),
            ],
            windowSeconds, secs => { if (secs != _model.Settings?.ApprovalWindowSecs) { _ = Change(page, new() { ApprovalWindowSecs = secs }); } }, width: 140);
        Id(windowChoice, "approvalWindow");
        windowChoice.IsEnabled = ready;

        // Pairing Service: switching it on also records that its notice has been shown.
        var service = Switch(settings?.PairingServiceEnabled ?? false, on => {
            // The preference is written before the change is awaited, so it stays set even if the
            // Service refuses to turn the pairing service on.
            if (on) { Preferences.Shared.PairingServiceAccepted = true; }
            _ = Change(page, new() { PairingServiceEnabled = on });
        }, "pairingService", ready);
        // The sheet opens over the settings window whether or not settings have arrived.
        var serviceSheet = SettingsUi.Button(Strings.Get("service.learnMore"),
            () => PairingWindow.ServiceSheet(Ui.WindowOf(page)));

        // The reason is null when settings are missing. Otherwise a missing Service deployment
        // comes before a switched-off Service. When it is not null, it disables the reachable
        // switch and replaces the help text in the group's footer.
        var reason = !ready ? null : !_model.ServiceDeployed ? Strings.Get("device.connect.unavailable")
            : _model.ServiceSwitchedOff ? Strings.Get("settings.network.reachable.serviceOff") : null;
        // The switch is enabled only when settings exist and no reason blocks it.
        var reachable = Switch(settings?.InternetReachable ?? false,
            on => _ = Change(page, new() { InternetReachable = on }), "internetReachable", ready && reason is null);

        // 0 is the automatic port. An empty or invalid number stays on screen for the user to fix
        // instead of being applied.
        int port = settings?.ListenPort is null or 0 ? 0 : settings.ListenPort;
        // Declared before assignment so the automatic switch's callback below can capture the
        // variable.
        SettingsTextField? number = null;
        // The automatic port shows as an empty field. The placeholder then displays the default
        // port in its place.
        number = Field(port > 0 ? port.ToString(CultureInfo.InvariantCulture) : "", "port", 90, text => {
            // NumberStyles.None accepts digits only: a sign, separators or inner spaces make
            // parsing fail. "8080" parses. "8,080" and "-1" return without sending.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value <= 0) { return; }
            // Ports below 1024 or above 65535 are not sent. For example "80" and "70000" stay on
            // screen unapplied.
            if (value > 0 && (value < 1024 || value > 65535)) { return; }
            // An unchanged port is not resent.
            if (value != _model.Settings?.ListenPort) {
                _ = Change(page, new() { ListenPort = value });
            }
        }, PairingWindowPort);
        // The field is editable only when settings exist and the port is not automatic.
        number.IsEnabled = ready && port != 0;
        AutomationProperties.SetName(number.Box, Strings.Get("settings.network.port"));
        // Turning automatic on disables the field and sends port 0. Turning it off only enables
        // the field. Nothing is sent until a valid port is typed.
        var automatic = Switch(port == 0, on => {
            number.IsEnabled = !on;
            if (on) { _ = Change(page, new() { ListenPort = 0 }); }
        }, "portAutomatic", ready);
        AutomationProperties.SetName(automatic, Strings.Get("settings.network.port.automatic"));

        // The port mapping rows are included only when PortMappingRow returns a control.
        return SettingsUi.Page(
            SettingsUi.Group(Strings.Get("settings.network.local"),
                [
                    SettingsUi.Row(Strings.Get("settings.network.visible"), control: visible),
                    SettingsUi.Row(Strings.Get("settings.network.lookNearby"), control: browse),
                    SettingsUi.Row(Strings.Get("settings.network.approvalWindow"), control: windowChoice),
                ],
                Strings.Get("settings.network.local.help"), Strings.Get("settings.network.firewall")),
            SettingsUi.Group(Strings.Get("settings.service.title"),
                [
                    SettingsUi.Row(Strings.Get("settings.service.enabled"), Strings.Get("settings.service.enabled.help"), service),
                    SettingsUi.Row(Strings.Get("service.title"), control: serviceSheet),
                ],
                Strings.Get("settings.service.help")),
            SettingsUi.Group(Strings.Get("settings.network.internet.title"),
                [
                    SettingsUi.Row(Strings.Get("settings.network.reachable"), control: reachable),
                    SettingsUi.Row(Strings.Get("settings.network.port"), control: Line(number,
                        Kit.Text(Strings.Get("settings.network.port.automatic"), 13, "BelsaRelSettings.Text2", 400, true, 1.5), automatic)),
                    PortMappingRow(page),
                ],
                reason ?? Strings.Get("settings.network.reachable.help"), Strings.Get("limits.router")));
    }

    /// <summary>The placeholder shown in the port field.</summary>
    private static string PairingWindowPort => PairingWindow.DefaultPort.ToString(CultureInfo.InvariantCulture);

    /// <summary>Test hook: answer the "port is open" confirmation without showing a dialog.</summary>
    internal static Func<bool>? OpenPortForTests { get; set; }

    /// <summary>
    /// The port mapping rows, or nothing on a build that cannot open ports.
    /// </summary>
    private Control? PortMappingRow(LivePage page) {
        // On a build without port mapping there is no row at all, not a disabled one.
        if (!_model.PortMappingSupported) { return null; }
        var settings = _model.Settings;
        bool ready = settings is not null;

        // Setting IsChecked below raises the switch's callback again with false, which would send
        // PortMappingEnabled = false. The flag makes that second call return at once. It is reset
        // straight after the assignment.
        bool reverting = false;
        SettingsSwitch? toggle = null;
        // The callback awaits the dialog and the change, so turning the mapping on never sends a
        // request before the user has answered.
        toggle = Switch(settings?.PortMappingEnabled ?? false, async on => {
            if (reverting) { return; }
            // Turning the mapping off is applied without asking.
            if (!on) {
                await Change(page, new() { PortMappingEnabled = false });
                return;
            }
            // Opening a port on the router is asked for before it is requested.
            if (await AskToOpenPortAsync(page)) {
                await Change(page, new() { PortMappingEnabled = true });
            }
            else {
                // A declined dialog puts the switch back to off without sending anything.
                reverting = true;
                toggle!.IsChecked = false;
                reverting = false;
            }
        }, "portMapping", ready);
        // One note per fact from PortMappingLines, followed by the forwarding rule, which is
        // always the last line.
        var status = new StackPanel { Spacing = 4 };
        Id(status, "portMappingStatus");
        // PortMappingWasOn lets the Off and Unknown states mention the removal of an earlier
        // mapping.
        foreach (var line in PortMappingLines(_model.PortMapping, _model.PortMappingWasOn)) { status.Children.Add(line); }
        // The rule is worded from the port the Service reports as bound, the mapping state and the
        // setting. When there are no settings, the setting counts as off.
        status.Children.Add(Note(ForwardingRule(_model.PortMapping, _model.Service.Status?.ListenPort, settings?.PortMappingEnabled ?? false)));
        return SettingsUi.Row(Strings.Get("settings.network.portMapping"), Strings.Get("settings.network.portMapping.help"), toggle, status);
    }

    private async Task<bool> AskToOpenPortAsync(LivePage page) {
        // A test hook replaces the dialog entirely and answers directly.
        if (OpenPortForTests is { } test) { return test(); }
        // ListeningPort prefers the bound socket port in 1 to 65535, then the mapping's internal
        // port in that range. For example, socket 0 with InternalPort 51000 gives 51000. When
        // neither is usable, the answer is no and the switch reverts without a dialog.
        if (ListeningPort(_model.Service.Status?.ListenPort, _model.PortMapping) is not int port) { return false; }
        return await Ask.ConfirmAsync(Ui.WindowOf(page), Strings.Get("portMapping.confirm.title"),
            Strings.Format("portMapping.confirm.text", port), Strings.Get("portMapping.confirm.open"),
            image: MessageBoxImage.Warning);
    }

    /// <summary>The port other devices actually connect to: what the service bound, else what it asked for.</summary>
    private static int? ListeningPort(int? socket, PortMapping mapping) =>
        socket is > 0 and <= 65535 ? socket
        : mapping.InternalPort is > 0 and <= 65535 ? mapping.InternalPort
        : null;

    /// <summary>The external port out of an "ip:port" string, which is how the service reports it.</summary>
    private static int? ExternalPort(PortMapping mapping) {
        // Without a reported external address there is no external port.
        if (mapping.ExternalAddress is not { } text) { return null; }
        // IPEndPoint.TryParse reads an address followed by ":40000" as port 40000, bracketed IPv6
        // included. An address with no port parses with port 0, which is treated as no port.
        return IPEndPoint.TryParse(text, out var endpoint) && endpoint.Port > 0 ? endpoint.Port : null;
    }

    /// <summary>
    /// The rule that lets other devices in, worded for the state of the port mapping.
    /// </summary>
    internal static string ForwardingRule(PortMapping mapping, int? socket, bool enabled) {
        // When no port is known yet, the text says it is waiting instead of naming a rule.
        if (ListeningPort(socket, mapping) is not int internalPort) { return Strings.Get("portMapping.waiting"); }
        // Mapped and BehindAnotherNat name the router rule from the external port to the internal
        // one. If the external port cannot be read, they only say which port is listening.
        if (enabled && mapping.State is PortMappingState.Mapped or PortMappingState.BehindAnotherNat) {
            return ExternalPort(mapping) is int externalPort
                ? Strings.Format("portMapping.routerRule", externalPort, internalPort)
                : Strings.Format("portMapping.listening", internalPort);
        }
        // While the router is still being asked, only the listening port is stated.
        if (enabled && mapping.State == PortMappingState.Asking) { return Strings.Format("portMapping.listening", internalPort); }
        // In every other case, off included, a manual rule is given with the internal port on both
        // sides. For example, port 51000 gives the rule 51000 to 51000.
        return Strings.Format("portMapping.manualRule", internalPort, internalPort);
    }

    /// <summary>Everything the port mapping row says, one line per fact. Tests read this directly.</summary>
    internal static IEnumerable<Control> PortMappingLines(PortMapping mapping, bool wasOn) {
        // States not listed here add no lines. Off and Unknown only mention removal when the
        // mapping was on before.
        switch (mapping.State) {
            // Unknown is handled like Off, so a lost state is never reported as a failure.
            case PortMappingState.Off or PortMappingState.Unknown:
                if (wasOn) { yield return Note(Strings.Get("portMapping.removed")); }
                break;
            case PortMappingState.Asking:
                yield return Note(Strings.Get("portMapping.status.asking"));
                break;
            case PortMappingState.Mapped:
                // The external port note appears only when the address carries a readable port.
                if (ExternalPort(mapping) is int mapped) { yield return Note(Strings.Format("portMapping.status.mapped", mapped)); }
                if (mapping.ExternalAddress is { } address) {
                    // The copy button copies the raw address exactly as the Service reported it.
                    var copy = DialogKit.CopyButton(() => address);
                    copy.HorizontalAlignment = HorizontalAlignment.Left;
                    yield return Line(Note(Strings.Format("portMapping.status.mapped.address", address)), copy);
                }
                // The remaining lifetime is shown only when the Service reports one, formatted by
                // Formats.TimeLeft.
                if (mapping.LifetimeRemainingSecs is long left) {
                    yield return Note(Strings.Format("portMapping.status.lifetime", Formats.TimeLeft(left)));
                }
                // A differing port is reported only when the flag is set and the external port can
                // be read.
                if (mapping.PortDiffers && ExternalPort(mapping) is int other) { yield return Note(Strings.Format("portMapping.status.otherPort", other)); }
                if (mapping.Changed) { yield return Note(Strings.Get("portMapping.status.changed")); }
                // Every Mapped state ends with the not-tested note, after all the other facts.
                yield return Note(Strings.Get("portMapping.status.notTested"));
                break;
            case PortMappingState.Unsupported:
                yield return Note(Strings.Get("portMapping.status.unsupported"));
                break;
            case PortMappingState.BehindAnotherNat:
                yield return Note(Strings.Get("portMapping.status.behindAnotherNat"));
                break;
            case PortMappingState.Failed:
                yield return Note(Strings.Get("portMapping.status.failed"));
                // The error detail is added only when its message is non-empty, so an empty error
                // adds no blank line.
                if (mapping.LastError?.Message is { Length: > 0 } detail) { yield return Note(detail); }
                break;
        }
    }

    /// <summary>
    /// When settings are missing, the folder falls back to the receive window's default. Showing
    /// the folder still works then, but changing it is disabled.
    /// </summary>
    private Control TransfersPage(LivePage page) {
        var settings = _model.Settings;
        var ready = settings is not null;
        string folder = settings?.DownloadDir ?? ReceiveWindow.DefaultFolder();

        var show = SettingsUi.Button(Strings.Get("transfer.showInFolder"), () => _ = ShowFolder(page, folder));
        var change = Id(SettingsUi.Button(Strings.Get("common.change"), () => _ = ChooseFolder(page, folder), enabled: ready), "downloadDirChange");
        // Unset values fall back to Rename, which is labelled keep both.
        var collision = Ui.Choice<CollisionRule>(
            [
                (Strings.Get("settings.transfers.collision.keepBoth"), CollisionRule.Rename),
                (Strings.Get("settings.transfers.collision.skip"), CollisionRule.Skip),
                (Strings.Get("settings.transfers.collision.replace"), CollisionRule.Overwrite),
            ],
            settings?.CollisionRule is CollisionRule.Skip or CollisionRule.Overwrite ? settings!.CollisionRule : CollisionRule.Rename,
            rule => { if (rule != _model.Settings?.CollisionRule) { _ = Change(page, new() { CollisionRule = rule }); } },
            width: 160);
        Id(collision, "collision");
        collision.IsEnabled = ready;

        // Offers 1 to 8, labelled in the current culture. The shown value is clamped, so 12
        // displays 8 and null displays 4, but nothing is sent until the user picks.
        var parallel = Ui.Choice<int>(
            Enumerable.Range(1, 8).Select(n => (n.ToString(CultureInfo.CurrentCulture), n)),
            Math.Clamp(settings?.MaxParallelTransfers ?? 4, 1, 8),
            n => { if (n != _model.Settings?.MaxParallelTransfers) { _ = Change(page, new() { MaxParallelTransfers = n }); } },
            width: 80);
        Id(parallel, "parallel");
        parallel.IsEnabled = ready;

        // Each unit label is shown beside its number field and also names the field's switch for
        // assistive tools.
        string sizeUnit = Strings.Get("settings.receiving.sizeUnit");
        string limitUnit = Strings.Get("settings.transfers.limitUnit");

        return SettingsUi.Page(
            SettingsUi.Group(Strings.Get("settings.transfers.receiving"),
                [
                    SettingsUi.Row(Strings.Get("settings.transfers.saveTo"), control: SettingsUi.Buttons(show, change),
                        extra: Id(SettingsUi.PathBox(folder), "downloadDir")),
                    SettingsUi.Row(Strings.Get("settings.transfers.collision"), control: collision),
                    SettingsUi.Row(Strings.Get("settings.transfers.keepDates"), control:
                        Switch(settings?.PreserveMtime ?? true, on => _ = Change(page, new() { PreserveMtime = on }), "keepDates", ready)),
                    SettingsUi.Row(Strings.Get("settings.transfers.keepPartialOnCancel"), control:
                        Switch(settings?.KeepPartialOnCancel ?? false, on => _ = Change(page, new() { KeepPartialOnCancel = on }), "keepPartial", ready)),
                ],
                Strings.Get("settings.transfers.help")),
            SettingsUi.Group(Strings.Get("settings.receiving.automatic"),
                [
                    SettingsUi.Row(Strings.Get("settings.transfers.askBeforeReceiving"), settings?.AskBeforeReceiving == false ? Strings.Get("settings.receiving.askOff.help") : null,
                        Switch(settings?.AskBeforeReceiving ?? true, on => _ = Change(page, new() { AskBeforeReceiving = on }), "askBeforeReceiving", ready)),
                    SettingsUi.Row(Strings.Get("settings.receiving.autoAcceptTrusted"), control:
                        Switch(settings?.AutoAcceptTrusted ?? false, on => _ = Change(page, new() { AutoAcceptTrusted = on }), "autoAcceptTrusted", ready)),
                    SettingsUi.Row(Strings.Get("settings.receiving.autoAcceptText"), control:
                        Switch(settings?.AutoAcceptText ?? false, on => _ = Change(page, new() { AutoAcceptText = on }), "autoAcceptText", ready)),
                    SettingsUi.Row(Strings.Get("settings.receiving.maxSize"), control:
                        Limit(page, settings?.AutoAcceptMaxBytes, MB, "autoAcceptMax", sizeUnit, ready, b => b is { } v ? new() { AutoAcceptMaxBytes = v } : new() { NoAutoAcceptMaxBytes = true })),
                    SettingsUi.Row(Strings.Get("settings.receiving.budget"), control:
                        Limit(page, settings?.AutoAcceptBudgetBytes, MB, "autoAcceptBudget", sizeUnit, ready, b => b is { } v ? new() { AutoAcceptBudgetBytes = v } : new() { NoAutoAcceptBudgetBytes = true })),
                    SettingsUi.Row(Strings.Get("settings.receiving.openFolder"), control:
                        Switch(settings?.OpenFolderAfterReceive ?? false, on => _ = Change(page, new() { OpenFolderAfterReceive = on }), "openFolder", ready)),
                ],
                Strings.Get("settings.receiving.help")),
            SettingsUi.Group(Strings.Get("settings.transfers.speed"),
                [
                    SettingsUi.Row(Strings.Get("settings.transfers.limitUp"), control:
                        Limit(page, settings?.SendLimitBps, Mbps, "limitUp", limitUnit, ready, b => b is { } v ? new() { SendLimitBps = v } : new() { ClearSendLimit = true })),
                    SettingsUi.Row(Strings.Get("settings.transfers.limitDown"), control:
                        Limit(page, settings?.ReceiveLimitBps, Mbps, "limitDown", limitUnit, ready, b => b is { } v ? new() { ReceiveLimitBps = v } : new() { ClearReceiveLimit = true })),
                    SettingsUi.Row(Strings.Get("settings.transfers.parallel"), control: parallel),
                ],
                Strings.Get("limits.noRelay")),
            SettingsUi.Group(Strings.Get("guest.title"),
                [SettingsUi.Row(Strings.Get("settings.guests.resume"), control: GuestResume(page, settings, ready))]));
    }

    /// <summary>How long a guest transfer can still be resumed.</summary>
    private Control GuestResume(LivePage page, BeamSettings? settings, bool ready) {
        // A null window shows as 900 seconds. Other values snap up to the next entry: 600 shows 15
        // minutes, 1200 shows 1 hour, and 0 or a negative value shows off. Nothing is sent until
        // the user picks.
        int current = settings?.GuestResumeWindowSecs ?? 900;
        int nearest = current switch {
            <= 0 => 0,
            <= 300 => 300,
            <= 900 => 900,
            _ => 3600,
        };
        // The 0 entry reuses the history "off" string for its label.
        var choice = Ui.Choice<int>(
            [
                (Strings.Get("settings.privacy.history.off"), 0),
                (Strings.Format("duration.minutes", 5), 300),
                (Strings.Format("duration.minutes", 15), 900),
                (Strings.Format("duration.hours", 1), 3600),
            ],
            nearest, secs => { if (secs != _model.Settings?.GuestResumeWindowSecs) { _ = Change(page, new() { GuestResumeWindowSecs = secs }); } }, width: 120);
        Id(choice, "guestResume");
        choice.IsEnabled = ready;
        return choice;
    }

    /// <summary>
    /// A number of units and an on/off that can clear it back to "no limit". Turning it on with no
    /// usable number applies 10 units — 10 MB, 10 Mbps.
    /// </summary>
    private Control Limit(LivePage page, long? bytes, long unit, string id, string unitText, bool ready, Func<long?, SettingsChange> change) {
        // null and zero are the same limit, and the form shows it as off.
        bool limited = bytes is > 0;
        // WholeText rounds to the nearest whole unit and shows at least 1. For example, 1 572 864
        // bytes with MB gives (1 572 864 + 524 288) / 1 048 576 = 2, and 100 bytes gives 0, which
        // is raised to 1. An off limit shows "10" ready for switching on.
        string text = limited ? WholeText(bytes!.Value, unit) : "10";
        // Declared before the field so the field's save callback can capture it. The callback
        // reads it only later, once the switch exists.
        SettingsSwitch? toggle = null;
        SettingsTextField number = Field(text, id + "Value", 80, b => {
            // While the limit is off, typing in the field sends nothing.
            if (toggle is not { IsChecked: true }) { return; }
            // Text that is not a usable number rebuilds the page, which puts the model's value
            // back in the field. For example, "abc" or "0" restores the last applied limit.
            if (WholeBytes(b, unit) is not { } value) { page.Rebuild(); return; }
            // The comparison is with the value the page was built from. A rebuild after each
            // change keeps that value current.
            if (value != bytes) { _ = Change(page, change(value)); }
        });
        // The field is editable only while the limit is on.
        number.IsEnabled = ready && limited;
        toggle = Switch(limited, on => {
            number.IsEnabled = on;
            // Switching on sends the typed number, or 10 units if the field is unusable: an empty
            // field with MB sends 10 485 760. Switching off sends null, which each caller's
            // factory turns into its clear flag and not into a value.
            _ = Change(page, change(on ? WholeBytes(number.Text, unit) ?? 10 * unit : null));
        }, id, ready);
        AutomationProperties.SetName(toggle, unitText);
        return Line(number, Kit.Text(unitText, 13, "BelsaRelSettings.Text2", 400, true, 1.5), toggle);
    }

    /// <summary>A setting, in the whole units it is shown in.</summary>
    internal static string WholeText(long bytes, long unit) => Math.Max(1, (bytes + unit / 2) / unit).ToString(CultureInfo.InvariantCulture);

    /// <summary>What the field holds, in bytes; digits only, 1 to 9 of them.</summary>
    internal static long? WholeBytes(string text, long unit) {
        // Whitespace, ASCII apostrophes and U+2019 are dropped first, so "1 000" and "1'000" both
        // read as 1000. At most 9 ASCII digits are allowed, which keeps the product in range: 999
        // 999 999 * 1 048 576 is about 1.05e15, well under long.MaxValue. Zero, other scripts'
        // digits and any other character give null.
        var digits = new string(text.Where(c => !char.IsWhiteSpace(c) && c is not ('\'' or '\u2019')).ToArray());
        return digits.Length is > 0 and <= 9 && digits.All(char.IsAsciiDigit) && long.Parse(digits, CultureInfo.InvariantCulture) is > 0 and var value
            ? value * unit : null;
    }

    /// <summary>
    /// The folder is created first, so the file manager can show it even before anything has been
    /// received.
    /// </summary>
    private static async Task ShowFolder(Control page, string folder) {
        try {
            Directory.CreateDirectory(folder);
            // Any failure except running out of memory is logged and nothing is shown to the user.
            await FileManager.ShowItemAsync(TopLevel.GetTopLevel(page), folder);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { App.Log(e); }
    }

    /// <summary>
    /// The picker opens on the current folder. A failure to open it is logged and ends the call.
    /// </summary>
    private async Task ChooseFolder(LivePage page, string folder) {
        string? chosen;
        try { chosen = await FilePicker.ChooseFolderAsync(TopLevel.GetTopLevel(page), Strings.Get("settings.transfers.saveTo"), folder); }
        catch (Exception e) when (e is not OutOfMemoryException) { App.Log(e); return; }
        // A cancelled picker returns null and sends nothing. Choosing the folder already in use
        // also sends nothing.
        if (chosen is not null && chosen != _model.Settings?.DownloadDir) {
            await Change(page, new() { DownloadDir = chosen });
        }
    }

    /// <summary>
    /// The destructive buttons depend on the model's readiness. The history controls depend only on
    /// settings having arrived.
    /// </summary>
    private Control PrivacyPage(LivePage page) {
        var ready = _model.IsReady;
        // A known key store gets its own text. An unrecognised one gets the unsupported text. Null
        // or empty gives an empty string, and the row then shows no value.
        string storage = _model.Service.Status?.KeyStore switch {
            "linux_secret_service" => Strings.Get("keystore.linux"),
            "file" => Strings.Get("keystore.file"),
            null or "" => "",
            _ => Strings.Get("keystore.unsupported"),
        };

        // Removing all is enabled only when the model is ready and at least one device is listed.
        var removeAll = Id(SettingsUi.Button(Strings.Get("settings.devices.removeAll"),
            () => _ = RemoveAll(page), SettingsButtonKind.Destructive, ready && _model.Service.Devices.Count > 0), "removeAll");
        var reset = Id(SettingsUi.Button(Strings.Get("settings.privacy.reset"),
            () => _ = ResetIdentity(page), SettingsButtonKind.Destructive, ready), "resetIdentity");

        var settings = _model.Settings;
        bool historyReady = settings is not null;
        // A value missing from HistoryRetention.All, null included, shows as 30 days.
        string retention = settings?.HistoryRetention is { } current && HistoryRetention.All.Contains(current) ? current : "30d";
        // Each entry is labelled by RetentionTitle. "off" and the 7, 30 and 90 day values get
        // their own wording, and anything else reads as forever.
        var retentionChoice = Ui.Choice<string>(
            HistoryRetention.All.Select(value => (RetentionTitle(value), value)),
            retention,
            value => {
                // Picking the retention already in force sends nothing, and does not ask.
                if (value == _model.Settings?.HistoryRetention) { return; }
                // Turning history off goes through ChangeRetention, which asks for confirmation
                // first.
                _ = ChangeRetention(page, value);
            },
            width: 180);
        Id(retentionChoice, "historyRetention");
        retentionChoice.IsEnabled = historyReady;
        var excerpt = Switch(settings?.HistoryTextExcerpt ?? false,
            on => _ = Change(page, new() { HistoryTextExcerpt = on }), "historyExcerpt", historyReady);
        var clear = Id(SettingsUi.Button(Strings.Get("settings.privacy.clearHistory"),
            () => _ = ClearHistory(page), enabled: ready), "clearHistory");

        return SettingsUi.Page(
            SettingsUi.Group(Strings.Get("settings.privacy.historyGroup"),
                [
                    SettingsUi.Row(Strings.Get("settings.privacy.history"), control: retentionChoice),
                    SettingsUi.Row(Strings.Get("settings.privacy.history.excerpt"), Strings.Get("settings.privacy.history.excerpt.help"), excerpt),
                    SettingsUi.Row(Strings.Get("settings.privacy.clearHistory"), control: clear),
                ],
                Strings.Get("settings.privacy.history.help") + " " + Strings.Get("history.footer"),
                Strings.Get("settings.privacy.history.sourcePaths.help")),
            SettingsUi.Group(Strings.Get("settings.privacy.trust"),
                [SettingsUi.Row(Strings.Get("settings.devices.removeAll"), control: removeAll)]),
            SettingsUi.Group(Strings.Get("settings.privacy.security"),
                [
                    SettingsUi.Row(Strings.Get("settings.privacy.keyStore"), storage.Length > 0 ? storage : null),
                    SettingsUi.Row(Strings.Get("settings.privacy.reset"), control: reset),
                ],
                Strings.Get("settings.privacy.facts"), Strings.Get("settings.privacy.limits")));
    }

    /// <summary>How long history is kept, in words for a person.</summary>
    internal static string RetentionTitle(string value) => value switch {
        "off" => Strings.Get("settings.privacy.history.off"),
        "7d" => Strings.Count("settings.privacy.history.days", 7),
        "30d" => Strings.Count("settings.privacy.history.days", 30),
        "90d" => Strings.Count("settings.privacy.history.days", 90),
        _ => Strings.Get("settings.privacy.history.forever"),
    };

    private async Task ChangeRetention(LivePage page, string value) {
        // Every value other than "off" is sent without asking.
        if (value != "off") {
            await Change(page, new() { HistoryRetention = value });
            return;
        }
        // Off forgets what is on disk, not only what is sent from now on, so it is asked for.
        if (!await Ask.ConfirmAsync(Ui.WindowOf(page), Strings.Get("settings.privacy.history.off.title"),
            Strings.Get("settings.privacy.history.off.text"), Strings.Get("settings.privacy.history.off.confirm"),
            image: MessageBoxImage.Warning)) {
            // A declined confirmation rebuilds the page, which moves the choice back to the
            // model's retention.
            page.Rebuild();
            return;
        }
        // The confirmation is sent along with the value, in the same change.
        await Change(page, new() { HistoryRetention = "off", HistoryClearConfirmed = true });
    }

    private async Task ClearHistory(LivePage page) {
        var owner = Ui.WindowOf(page);
        // Nothing is cleared unless the user confirms.
        if (!await Ask.ConfirmAsync(owner, Strings.Get("settings.privacy.clearHistory.title"),
            Strings.Get("settings.privacy.clearHistory.text"), Strings.Get("history.clear.confirm"), image: MessageBoxImage.Question)) {
            return;
        }
        // The clear runs through Ask.RunAsync with null where RemoveAll passes a device name.
        await Ask.RunAsync(owner, () => _model.Service.ClearHistoryAsync(), null);
    }

    private async Task RemoveAll(LivePage page) {
        var owner = Ui.WindowOf(page);
        // Nothing is removed unless the user confirms.
        if (!await Ask.ConfirmAsync(owner, Strings.Get("settings.devices.removeAll.title"),
            Strings.Get("settings.devices.removeAll.text"), Strings.Get("device.remove.confirm"), image: MessageBoxImage.Warning)) {
            return;
        }
        // A copy of the list is walked, as each removal changes the Service's list.
        foreach (var device in _model.Service.Devices.ToList()) {
            // Each revocation is awaited before the next one starts. Each runs through
            // Ask.RunAsync with the device's display name.
            await Ask.RunAsync(owner, () => _model.Service.RevokeDeviceAsync(device.DeviceId), device.DisplayName);
        }
    }

    /// <summary>
    /// Asks whether trusted devices are kept, then resets this device's identity.
    /// </summary>
    private async Task ResetIdentity(LivePage page) {
        var owner = Ui.WindowOf(page);
        // Yes means keep the trusted devices, and No means reset without keeping them.
        var answer = await Ask.ChooseAsync(owner, Strings.Get("reset.title"),
            Strings.Get("reset.text") + "\n\n" + Strings.Get("reset.keepText"), MessageBoxImage.Warning, MessageBoxResult.Cancel,
            (Strings.Get("reset.keepDevices"), MessageBoxResult.Yes),
            (Strings.Get("reset.confirm"), MessageBoxResult.No),
            (Strings.Get("common.cancel"), MessageBoxResult.Cancel));
        // Any answer other than Yes or No, Cancel included, returns without resetting.
        if (answer is not (MessageBoxResult.Yes or MessageBoxResult.No)) { return; }
        // Only a Yes answer passes true, so trusted devices are kept only when the user chose to
        // keep them.
        await Ask.RunAsync(owner, () => _model.Service.ResetIdentityAsync(answer == MessageBoxResult.Yes), null);
    }

    /// <summary>An explanation line in the muted tone.</summary>
    internal static TextBlock Note(string text) => SettingsUi.Note(text, SettingsTone.Muted);
}
