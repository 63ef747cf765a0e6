/*
 * Builds the settings window, with one page per SettingsSection value. Each page reads the model's
 * settings snapshot when it is built and sends edits as small SettingsChange objects through the
 * model; it never writes settings itself. The page factory handed to the panel records each built
 * page's host in _hosts. When the model raises SettingsChanged, Rebuild uses those hosts to put
 * fresh General, Network, Transfers and Privacy pages in place. Subscriptions to longer-lived
 * sources are removed when the window closes, or when the port-mapping status panel unloads, so
 * they do not outlive what they update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using BrivaTia.Client;
using BrivaTia.Direct;
using BrivaTia.Foundation;
using BrivaTia.History;
using BrivaTia.Main;
using BrivaTia.Model;
using BrivaTia.Pairing;
using PanelKit = BrivaTia.Settings.SettingsKit;

namespace BrivaTia.Settings;

/// <summary>The settings window. Every page reads <see cref="Model"/>'s settings snapshot and applies changes
/// through the model; the toggles kept in the preferences bind to the one shared preferences object.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// The one window ShowSingle reuses, or null. The Closed handler clears it only while it still
    /// points at that same instance.
    /// </summary>
    static SettingsWindow s_shared;

    /// <summary>
    /// Unit for the speed-limit boxes. A typed 10 is sent as 10 × 1,000,000 = 10,000,000 in
    /// SendLimitBps or ReceiveLimitBps.
    /// </summary>
    internal const long Mbps = 1000000L;
    /// <summary>
    /// Unit for the auto-accept size boxes, 1024 × 1024. A typed 10 is sent as 10,485,760.
    /// </summary>
    internal const long MB = 1048576L;

    /// <summary>
    /// With no model, pages still build and show default values, and Change does nothing because of
    /// its null-conditional call.
    /// </summary>
    public static BeamModel Model { get; set; }

    // The element each section was built into, so a change the service announces can put a fresh page there.
    readonly Dictionary<SettingsSection, ContentControl> _hosts = [];

    // One settings window: a second menu entry reaches the one already open.
    public static void ShowSingle(SettingsSection? section = null)
        => WindowClosing.ShowSingle(() => s_shared, () => s_shared = new SettingsWindow(), settings =>
        {
            // Only a section that was asked for is selected here. Otherwise the window keeps the
            // page it already shows, which is General for a new window.
            if (section is { } wanted) settings.Select(wanted);
            WindowHelpers.Present(settings);
        });

    /// <summary>
    /// The registered window, or null when none is open.
    /// </summary>
    internal static SettingsWindow Current => s_shared;
    /// <summary>
    /// Builds a window that is never stored in s_shared. Closing it therefore leaves s_shared
    /// alone, because of the ReferenceEquals check.
    /// </summary>
    internal static SettingsWindow ForTests() => new();
    /// <summary>
    /// Reads the panel's selected id back as a section. An id that does not parse falls back to
    /// General.
    /// </summary>
    internal SettingsSection Shown => Enum.TryParse(_panel.SelectedId, out SettingsSection s) ? s : SettingsSection.General;
    internal SettingsPanel Panel => _panel;
    readonly SettingsPanel _panel;

    SettingsWindow()
    {
        // Looks up the application's Window style by its type key, so this subclass gets the same
        // look as plain windows.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T.Get("settings.section.general");
        Width = 920;
        Height = 660;
        MinWidth = 760;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The shared preferences become the binding source for every control inside the window.
        DataContext = Preferences.Shared;
        Closed += (_, _) =>
        {
            if (ReferenceEquals(s_shared, this)) s_shared = null;
        };

        // The factory stores the ContentControl it creates under its section. Select,
        // SectionChanged and Rebuild find a page only through that entry, so a section whose
        // factory has not run has no host yet.
        var pages = Enum.GetValues<SettingsSection>().Select(section => new SettingsPage(
            section.ToString(), SectionTitle(section), Glyph(section),
            () => _hosts[section] = AutomationIds.Id(new ContentControl { Content = Make(section), Focusable = false }, "Settings.Page." + section)))
            .ToList();
        // The panel gets the page list, the close label, a coffee link, a 16-pixel logo, the
        // product name and the version.
        _panel = new(pages, T.Get("common.close"), new CoffeeLink(), AppIcons.LogoImage(16).Source, "BrivaTia", AppInfo.Version);
        // The Close button and Ctrl+W both go through WindowClosing.CloseSafely, so they close the
        // window the same way.
        _panel.CloseRequested += () => WindowClosing.CloseSafely(this);
        // Runs on each sidebar switch. It retitles the window and reapplies automation ids to the
        // page now shown.
        _panel.SectionChanged += id =>
        {
            if (Enum.TryParse(id, out SettingsSection section)) Title = SectionTitle(section);
            if (_hosts.TryGetValue(Shown, out var current)) AutomationIds.Apply(current);
        };
        Content = _panel;
        // Ctrl+W closes through the same path as the panel's Close button.
        InputBindings.Add(new KeyBinding(new Command(() => WindowClosing.CloseSafely(this)), Key.W, ModifierKeys.Control));
        // Subscribes only if a model exists when the window is built. The unsubscribe on Closed
        // stops the model from keeping a closed window alive and rebuilding it.
        if (Model is { } live)
        {
            live.SettingsChanged += Rebuild;
            Closed += (_, _) => live.SettingsChanged -= Rebuild;
        }

        // General is the first page shown. ShowSingle may select another section right after the
        // constructor returns.
        Select(SettingsSection.General);
    }

    // Opens one section and titles the window after it.
    internal void Select(SettingsSection section)
    {
        _panel.Select(section.ToString());
        Title = SectionTitle(section);
        // Only sections built at least once have a host. Others get their ids when the panel
        // builds them.
        if (_hosts.TryGetValue(section, out var page)) AutomationIds.Apply(page);
    }

    /// <summary>
    /// Any section not listed, About included, gets an AboutView. Its argument is passed as true.
    /// </summary>
    FrameworkElement Make(SettingsSection section) => section switch
    {
        SettingsSection.General => GeneralPage(),
        SettingsSection.Network => NetworkPage(),
        SettingsSection.Transfers => TransfersPage(),
        SettingsSection.Privacy => PrivacyPage(),
        _ => new AboutView(true),
    };

    /// <summary>
    /// Runs when the model reports new settings. Each built page that depends on settings gets new
    /// content, so its controls read the new snapshot rather than being patched one by one. The
    /// About page and sections never opened are left as they are.
    /// </summary>
    void Rebuild()
    {
        foreach (var section in new[] { SettingsSection.General, SettingsSection.Network, SettingsSection.Transfers, SettingsSection.Privacy })
            if (_hosts.TryGetValue(section, out var host))
            {
                // Make builds every control again from Model.Settings, so the old page's controls
                // are dropped, not updated.
                host.Content = Make(section);
                AutomationIds.Apply(host);
            }
    }

    /// <summary>
    /// Any value not listed gets the About title. The constructor, Select and the sidebar handler
    /// all title the window through this method.
    /// </summary>
    public static string SectionTitle(SettingsSection section) => section switch
    {
        SettingsSection.General => T.Get("settings.section.general"),
        SettingsSection.Network => T.Get("settings.section.network"),
        SettingsSection.Transfers => T.Get("settings.section.transfers"),
        SettingsSection.Privacy => T.Get("settings.section.privacy"),
        _ => T.Get("settings.section.about"),
    };

    // The sidebar's symbol for each section.
    static string Glyph(SettingsSection section) => section switch
    {
        SettingsSection.General => "\uE713",
        SettingsSection.Network => "\uE968",
        SettingsSection.Transfers => "\uE8AB",
        SettingsSection.Privacy => "\uE72E",
        _ => "\uE946",
    };

    // Runs `update` whenever `source` reports `property` changed, until the window closes.
    void Follow(INotifyPropertyChanged source, string property, Action update)
    {
        // The handler is kept in a local so that exactly this delegate can be removed when the
        // window closes.
        PropertyChangedEventHandler changed = (_, e) =>
        {
            // Notifications for any other property name are ignored.
            if (e.PropertyName == property) update();
        };
        source.PropertyChanged += changed;
        Closed += (_, _) => source.PropertyChanged -= changed;
    }

    // A secondary line under a section header.
    static TextBlock Note(string text)
    {
        // The two numbers passed to Secondary are kept as given; the margin is then replaced with
        // a small left and bottom offset.
        var note = PanelKit.Secondary(text, 2, 0);
        note.Margin = new(2, 0, 0, 8);
        return note;
    }

    /// <summary>
    /// Sends without awaiting, passing this window to the model. Every SettingsChange built on
    /// these pages sets only the field being changed, or a clear flag for it.
    /// </summary>
    void Change(SettingsChange change) => Model?.ChangeSettingsAsync(change, this);

    FrameworkElement GeneralPage()
    {
        // Offers three stored tags: system, light and dark. The labels shown come from the
        // localized strings.
        var appearance = PanelKit.Choice("Appearance", new[]
        {
            (T.Get("settings.general.appearance.system"), "system"),
            (T.Get("settings.general.appearance.light"), "light"),
            (T.Get("settings.general.appearance.dark"), "dark"),
        }, 140);
        // Applies the chosen appearance as soon as the selection changes.
        appearance.SelectionChanged += (_, _) => App.ApplyAppearance();

        // The language takes effect when the program starts again; the restart note leaves the moment the
        // choice matches what this session started with.
        string startedWith = Preferences.Shared.Language ?? "";
        // The first item, whose tag is empty, means the system language. With SelectedValuePath
        // "Tag", SelectedValue is the tag string itself.
        var languages = new ComboBox { MinWidth = 180, SelectedValuePath = "Tag" };
        languages.Items.Add(new ComboBoxItem { Content = T.Get("Language_System"), Tag = "" });
        foreach (var (tag, name) in AppLanguage.Languages)
            languages.Items.Add(new ComboBoxItem { Content = name, Tag = tag });
        // Selecting the starting language happens before SelectionChanged is hooked up, so it
        // writes nothing and keeps the restart row hidden.
        languages.SelectedValue = startedWith;
        var restart = PanelKit.Row(T.Get("Language_RestartNote"), control: PanelKit.Button(T.Get("Language_RestartNow"), App.Restart));
        restart.Visibility = Visibility.Collapsed;
        languages.SelectionChanged += (_, _) =>
        {
            // An empty tag is stored as null. For example, a session started on the system
            // language (startedWith "") that picks a listed language shows the restart row, and
            // choosing the system entry again hides it.
            string tag = languages.SelectedValue as string ?? "";
            Preferences.Shared.Language = tag.Length > 0 ? tag : null;
            restart.Visibility = tag == startedWith ? Visibility.Collapsed : Visibility.Visible;
        };

        // The service's device name. Committed when the field loses focus or Enter is pressed, and only when
        // actually changed.
        var computerName = AutomationIds.Id(new TextBox { MinWidth = 220, Text = Model?.Settings?.DeviceName ?? Environment.MachineName }, "Settings.ComputerName");
        // Trims the name first. A blank name is never sent.
        void Commit()
        {
            string name = computerName.Text.Trim();
            // Compares with the model's current name, not the text shown when the page was built.
            if (name.Length > 0 && name != Model?.Settings?.DeviceName) Change(new() { DeviceName = name });
        }

        // Leaving the field commits; Enter commits while focus stays in the box.
        computerName.LostKeyboardFocus += (_, _) => Commit();
        computerName.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) Commit();
        };

        // Keeping the program running only means something while the tray icon is shown, so the switch follows
        // that setting.
        var keepRunning = PanelKit.Switch("KeepRunning");
        // Enables the keep-running switch only while the tray icon is shown.
        void UpdateKeepRunning() => keepRunning.IsEnabled = Preferences.Shared.ShowTrayIcon;
        UpdateKeepRunning();
        // Re-evaluates whenever ShowTrayIcon changes, for as long as this window is open.
        Follow(Preferences.Shared, nameof(Preferences.ShowTrayIcon), UpdateKeepRunning);

        // Reads the login-startup state once when the page is built. Changes go straight to
        // Startup.Set, not to the service or to preferences.
        var openAtLogin = PanelKit.Toggle(Startup.IsEnabled, on => Startup.Set(on));

        // The pairing notifications row, marked with a tick.
        var notifyConsent = PanelKit.Row(T.Get("settings.notifications.pairing"));
        // A fixed icon glyph, drawn with the shared icon style.
        var notifyTick = new TextBlock { Text = "\uE73E", Style = Ui.IconStyle, FontSize = 14, Margin = new(0, 8, 16, 8), VerticalAlignment = VerticalAlignment.Center };
        // The row for pairing notifications gets no control, so the tick is put in grid column 1
        // of that row.
        Grid.SetColumn(notifyTick, 1);
        notifyConsent.Children.Add(notifyTick);
        // The last two spread entries append the update and installation-id sections. When
        // DirectApp.Updates is null, the update part adds nothing.
        return PanelKit.Page(SectionTitle(SettingsSection.General),
        [
            PanelKit.Card(
                PanelKit.Row(T.Get("settings.general.appearance"), control: appearance),
                PanelKit.Row(T.Get("settings.general.language"), control: languages),
                restart,
                PanelKit.Row(T.Get("settings.general.name"), control: computerName)),
            PanelKit.Header(T.Get("settings.general.notificationArea")),
            PanelKit.Card(
                PanelKit.SwitchRow(T.Get("settings.general.showIcon"), "ShowTrayIcon"),
                PanelKit.Row(T.Get("settings.general.keepRunning"), control: keepRunning),
                PanelKit.Row(T.Get("settings.general.openAtLogin"), control: openAtLogin)),
            PanelKit.Footer(T.Get("settings.general.keepRunning.help")),
            PanelKit.Footer(T.Get("limits.asleep")),
            PanelKit.Header(T.Get("power.title")),
            PanelKit.Card(PanelKit.Row(T.Get("power.preventSleep"), control: AutomationIds.Id(PanelKit.Switch("KeepAwake"), "Settings.KeepAwake"))),
            PanelKit.Footer(T.Get("power.help")),
            PanelKit.Footer(T.Get("power.honest")),
            PanelKit.Header(T.Get("settings.notifications.title")),
            PanelKit.Card(
                notifyConsent,
                PanelKit.SwitchRow(T.Get("settings.notifications.requests"), "NotifyRequests"),
                PanelKit.SwitchRow(T.Get("settings.notifications.completed"), "NotifyCompleted"),
                PanelKit.SwitchRow(T.Get("settings.notifications.attention"), "NotifyAttention"),
                PanelKit.SwitchRow(T.Get("settings.notifications.names"), "NotifyNames")),
            PanelKit.Header(T.Get("about.help")),
            PanelKit.Card(
                PanelKit.Row(T.Get("About_WelcomeGuide"), control: PanelKit.Button(T.Get("About_WelcomeGuide"), () => WelcomeWindow.ShowSingle())),
                PanelKit.Row(T.Get("settings.general.help"), control: PanelKit.Button(T.Get("about.help"), () => Website.Open(Website.Page.Help))),
                PanelKit.Row(T.Get("menu.suggest"), control: PanelKit.Button(T.Get("menu.suggest"), DirectApp.SuggestFeature))),
            .. (DirectApp.Updates?.SettingsSection() ?? []),
            .. InstallationIdSettings.Section(),
        ]);
    }

    FrameworkElement NetworkPage()
    {
        // Controls start from this snapshot, but each change handler compares against
        // Model.Settings as it is when the change happens.
        var settings = Model?.Settings;
        // Without settings, both LAN switches start off.
        var visible = PanelKit.Toggle(settings?.LanVisible ?? false, on => Change(new() { LanVisible = on }));
        var nearby = PanelKit.Toggle(settings?.LanBrowse == true, on => Change(new() { LanBrowse = on }));

        // How long an approval stays valid, from the service's own list; any other stored value shows the
        // default until a choice is made.
        var approvalWindow = Pick([
            (T.Get("settings.network.approvalWindow.30s"), 30),
            (T.Get("settings.network.approvalWindow.60s"), 60),
            (T.Get("settings.network.approvalWindow.120s"), 120),
            (T.Get("settings.network.approvalWindow.300s"), 300),
        ], minWidth: 140);
        // A stored value other than the four offered, such as 45, shows 60. It is set before
        // SelectionChanged is hooked up, so showing it sends nothing.
        approvalWindow.SelectedValue = settings?.ApprovalWindowSecs is 30 or 60 or 120 or 300 ? settings.ApprovalWindowSecs : 60;
        approvalWindow.SelectionChanged += (_, _) =>
        {
            // Picking the value the service already holds sends nothing.
            if (approvalWindow.SelectedValue is int secs && secs != Model?.Settings?.ApprovalWindowSecs)
                Change(new() { ApprovalWindowSecs = secs });
        };

        // The port traffic arrives on: "Automatic" is listen port 0, and a number names one. Only numbers from
        // 1024 to 65535 are sent to the service.
        var automatic = new CheckBox { Content = T.Get("settings.network.port.automatic"), IsChecked = settings?.ListenPort is null or 0, VerticalAlignment = VerticalAlignment.Center };
        // An unset or zero port leaves the box empty. Any other port is written with
        // invariant-culture digits.
        var number = AutomationIds.Id(new TextBox { Width = 90, Text = settings?.ListenPort is > 0 and var p ? p.ToString(System.Globalization.CultureInfo.InvariantCulture) : "", Margin = new(12, 0, 0, 0) }, "Settings.Port");
        // The number box is only editable while Automatic is unchecked.
        number.IsEnabled = automatic.IsChecked != true;
        automatic.Click += (_, _) =>
        {
            number.IsEnabled = automatic.IsChecked != true;
            // Checking Automatic sends port 0 right away. Unchecking sends nothing until a valid
            // number is committed.
            if (automatic.IsChecked == true) Change(new() { ListenPort = 0 });
        };
        void CommitPort()
        {
            // Text that does not parse or lies outside 1024–65535 is ignored and left in the box.
            // For example, 80 and 70000 send nothing, while 5000 sends ListenPort 5000.
            if (!int.TryParse(number.Text, out int port) || port is < 1024 or > 65535) return;
            if (port != Model?.Settings?.ListenPort) Change(new() { ListenPort = port });
        }

        number.LostKeyboardFocus += (_, _) => CommitPort();
        number.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) CommitPort();
        };
        // Gives the number box an accessible name, since it sits beside a checkbox rather than its
        // own label.
        AutomationProperties.SetName(number, T.Get("settings.network.port"));
        var portChoice = new StackPanel { Orientation = Orientation.Horizontal, Children = { automatic, number } };

        var internet = PanelKit.Toggle(settings?.InternetReachable == true, on => Change(new() { InternetReachable = on }));
        var pairForMe = PanelKit.Toggle(settings?.PairingServiceEnabled == true, on =>
        {
            // Turning the pairing service on here also records that it was accepted.
            if (on) Preferences.Shared.PairingServiceAccepted = true;
            // Sent both when the switch turns on and when it turns off.
            Change(new() { PairingServiceEnabled = on });
        });

        // With no model, the text is null. When the service is not deployed it says unavailable;
        // when the service is switched off it says serviceOff. Otherwise it is null. The same text
        // replaces the internet footer below.
        string internetHelp = Model is null ? null
            : !Model.ServiceDeployed ? T.Get("device.connect.unavailable")
            : Model.ServiceSwitchedOff ? T.Get("settings.network.reachable.serviceOff")
            : null;
        // The reachable switch can be changed only when there is no explanation to show.
        internet.IsEnabled = internetHelp is null;
        // Opens the pairing service sheet with this window as owner.
        var info = PanelKit.Button(T.Get("service.learnMore"), () => PairingWindow.ServiceSheet(this));

        return PanelKit.Page(SectionTitle(SettingsSection.Network),
        [
            PanelKit.Header(T.Get("settings.network.local")),
            Note(T.Get("settings.network.firewall")),
            PanelKit.Card(
                PanelKit.Row(T.Get("settings.network.visible"), control: visible),
                PanelKit.Row(T.Get("settings.network.lookNearby"), control: nearby),
                PanelKit.Row(T.Get("settings.network.approvalWindow"), control: approvalWindow)),
            PanelKit.Footer(T.Get("settings.network.local.help")),

            PanelKit.Header(T.Get("settings.service.title")),
            PanelKit.Card(
                PanelKit.Row(T.Get("settings.service.enabled"), T.Get("settings.service.enabled.help"), pairForMe),
                PanelKit.Row(T.Get("service.title"), control: info)),
            PanelKit.Footer(T.Get("settings.service.help")),

            PanelKit.Header(T.Get("settings.network.internet.title")),
            PanelKit.Card(
                PanelKit.Row(T.Get("settings.network.reachable"), control: internet),
                PanelKit.Row(T.Get("settings.network.port"), control: portChoice),
                PortMappingRow()),
            PanelKit.Footer(internetHelp ?? T.Get("settings.network.reachable.help")),
            PanelKit.Footer(T.Get("limits.router")),
        ]);
    }

    // Router mapping: off tells the service to stop; on asks first, then lets the service request the mapping.
    // The lines under the switch describe the mapping's current state and follow the service's notifications
    // while they are shown.
    UIElement PortMappingRow()
    {
        // Captured once, so the handlers below keep using this model even if Model is later
        // replaced.
        var model = Model;
        // No row at all, which is a null element in the card, when there is no model or the model
        // says port mapping is not supported.
        if (model is null || !model.PortMappingSupported) return null;
        var settings = model.Settings;

        // `wasOn` turns true once the mapping has been in any state other than off or removed, so "removed" is
        // only said when the mapping actually ended.
        CheckBox toggle = null;
        // The variable is declared before it is assigned so the callback can switch its own toggle
        // back off after Cancel.
        toggle = PanelKit.Toggle(settings?.PortMappingEnabled == true, on =>
        {
            if (!on)
            {
                Change(new() { PortMappingEnabled = false });
                return;
            }

            // Only a confirmed dialog sends PortMappingEnabled = true.
            if (AskToOpenPort(model)) { Change(new() { PortMappingEnabled = true }); return; }
            toggle.IsChecked = false;
        });
        AutomationIds.Id(toggle, "Settings.PortMapping");
        var status = AutomationIds.Id(new StackPanel { Margin = new(0, 4, 0, 0) }, "Settings.PortMappingStatus");
        // Starts from the model's record, so a mapping that was on before this page was built can
        // still show "removed".
        bool wasOn = model.PortMappingWasOn;

        void Show(PortMapping mapping)
        {
            status.Children.Clear();
            foreach (var line in PortMappingLines(mapping, wasOn, model.Status?.ListenPort)) status.Children.Add(line);

            // Updated after the lines are built, so the call that first sees Off still judges it
            // by the earlier value.
            if (mapping.State is not (PortMappingState.Off or PortMappingState.Unknown)) wasOn = true;
        }

        // Fills the status at once, so the row has content before Loaded fires.
        Show(model.Service.PortMapping);
        // Delegates are kept in locals so Unloaded removes the same instances that Loaded added.
        var changed = new EventHandler<PortMapping>((_, mapping) => Show(mapping));
        // A status change can change the listening port that the last line names, so the lines are
        // redrawn from the current mapping.
        var listeningChanged = new EventHandler<BeamStatus>((_, _) => Show(model.Service.PortMapping));
        // Events are tied to the panel being on screen. The refresh on each Loaded catches changes
        // that happened while it was unloaded.
        status.Loaded += (_, _) =>
        {
            Show(model.Service.PortMapping);
            model.Service.PortMappingChanged += changed;
            model.Service.StatusChanged += listeningChanged;
        };
        status.Unloaded += (_, _) =>
        {
            model.Service.PortMappingChanged -= changed;
            model.Service.StatusChanged -= listeningChanged;
        };
        var row = PanelKit.Row(T.Get("settings.network.portMapping"), T.Get("settings.network.portMapping.help"), toggle);
        return new StackPanel { Children = { row, status } };
    }

    // Never silent: opening a port on the router is asked first, and Cancel leaves the switch off.
    internal bool AskToOpenPort(BeamModel model)
    {
        // Uses the same port rule as the status lines: the reported listening port, or else the
        // mapping's internal port.
        int? port = ListeningPort(model.Status?.ListenPort, model.Service.PortMapping);
        // When no port is known, this returns false without asking, which leaves the switch off.
        // Otherwise only the OK choice opens the port; Cancel is passed as the default result.
        // Line breaks in the text become Environment.NewLine.
        return port is not { } number ? false : MessageDialog.Ask(this,
            T.Get("portMapping.confirm.title"),
            T.Format("portMapping.confirm.text", number).Replace("\n", Environment.NewLine),
            MessageBoxImage.Warning, MessageBoxResult.Cancel,
            (T.Get("portMapping.confirm.open"), MessageBoxResult.OK),
            (T.Get("common.cancel"), MessageBoxResult.Cancel)) == MessageBoxResult.OK;
    }

    // The lines shown under the port-mapping switch for one mapping: what the service did, the mapped address
    // with its own copy button, and last the rule a router needs, or a note that no port is known yet.
    internal static IEnumerable<UIElement> PortMappingLines(PortMapping mapping, bool wasOn, int? listenPort = null)
    {
        string address = mapping.ExternalAddress;
        int? externalPort = address is null ? null
            : address.LastIndexOf(':') is > 0 and var colon && ushort.TryParse(address[(colon + 1)..], out ushort p) && p > 0 ? p : null;

        // Unknown, and any state not listed, adds no state line; only the closing line follows.
        switch (mapping.State)
        {
            case PortMappingState.Off:
                // "Removed" is only said after the mapping was seen active.
                if (wasOn) yield return PanelKit.Footer(T.Get("portMapping.removed"));
                break;
            case PortMappingState.Asking:
                yield return PanelKit.Footer(T.Get("portMapping.status.asking"));
                break;
            case PortMappingState.Mapped:
                // Names the external port only when the address actually held one.
                if (externalPort is { } port) yield return PanelKit.Footer(T.Format("portMapping.status.mapped", port));

                // Captured for the copy button's callback, which copies the address exactly as the
                // service reported it.
                string shown = mapping.ExternalAddress;
                if (shown is not null)
                {
                    var copy = AutomationIds.Id(Kit.CopyButton(() => shown), "Settings.PortMappingCopy");
                    copy.HorizontalAlignment = HorizontalAlignment.Left;
                    copy.Margin = new(2, 4, 0, 0);
                    yield return PanelKit.Footer(T.Format("portMapping.status.mapped.address", shown));
                    yield return copy;
                }

                // The remaining lifetime is turned into words by Words.Duration. This line is
                // formatted through the client's resource strings rather than T.
                if (mapping.LifetimeRemainingSecs is { } seconds) yield return PanelKit.Footer(BrivaTia.Client.Resources.Strings.Format("portMapping.status.lifetime", Words.Duration(seconds)));
                // Only mentioned when the service flags a different port and an external port
                // could be read.
                if (mapping.PortDiffers && externalPort is { } other) yield return PanelKit.Footer(T.Format("portMapping.status.otherPort", other));
                if (mapping.Changed) yield return PanelKit.Footer(T.Get("portMapping.status.changed"));
                // Every Mapped state ends with the note that reachability has not been tested.
                yield return PanelKit.Footer(T.Get("portMapping.status.notTested"));
                break;
            case PortMappingState.Unsupported:
                yield return PanelKit.Footer(T.Get("portMapping.status.unsupported"));
                break;
            case PortMappingState.BehindAnotherNat:
                yield return PanelKit.Footer(T.Get("portMapping.status.behindAnotherNat"));
                break;
            case PortMappingState.Failed:
                yield return PanelKit.Footer(T.Get("portMapping.status.failed"));
                // The error text is added only when it is present and not empty.
                if (mapping.LastError?.Message is { Length: > 0 } detail) yield return PanelKit.Footer(detail);
                break;
        }

        // This line is always added. With no valid port it says waiting. Mapped or
        // BehindAnotherNat with an external port gives a router rule from that port to the
        // listening one. Those two states without an external port, or Asking, just name the
        // listening port. Any other state gives a manual rule naming the listening port twice. For
        // example, Mapped at ":41000" with listen port 5000 gives routerRule(41000, 5000).
        string recovery = ListeningPort(listenPort, mapping) is not { } want ? T.Get("portMapping.waiting")
            : mapping.State switch
            {
                PortMappingState.Mapped or PortMappingState.BehindAnotherNat when externalPort is { } one
                    => T.Format("portMapping.routerRule", one, want),
                PortMappingState.Mapped or PortMappingState.BehindAnotherNat or PortMappingState.Asking
                    => T.Format("portMapping.listening", want),
                _ => T.Format("portMapping.manualRule", want, want),
            };
        yield return PanelKit.Footer(recovery);
    }

    // The port this program receives on: the service's reported listening port when it is a valid one, else the
    // mapping's internal port when valid, else null.
    static int? ListeningPort(int? active, PortMapping mapping)
        => active is > 0 and <= 65535 ? active
            : mapping.InternalPort is > 0 and <= 65535 ? mapping.InternalPort
            : null;

    FrameworkElement TransfersPage()
    {
        // A null folder means none is set: the text shows a placeholder, there is no tooltip, and
        // only the choose button is offered.
        var folder = Model?.Settings?.DownloadDir;
        var placeText = AutomationIds.Id(PanelKit.Secondary(folder ?? T.New("settings.receiving.notSet"), 0, 2), "Settings.DownloadDir");
        // A long path is cut to one line with an ellipsis; the tooltip keeps the full path.
        placeText.TextTrimming = TextTrimming.CharacterEllipsis;
        placeText.TextWrapping = TextWrapping.NoWrap;
        placeText.ToolTip = folder;

        void ChooseFolder()
        {
            // The picker opens at the current folder or at the receive window's default. A null
            // result means nothing was chosen and sends nothing. The folder goes through
            // ChooseDownloadFolderAsync rather than Change.
            string chosen = FolderPicker.Choose(this, folder ?? ReceiveWindow.DefaultFolder);
            if (chosen is not null) Model?.ChooseDownloadFolderAsync(chosen, this);
        }

        // Show-in-folder is offered only once a folder is set.
        var place = PanelKit.Row(T.Get("settings.transfers.saveTo"), control: folder is null
            ? PanelKit.Buttons(AutomationIds.Id(PanelKit.Button(T.Get("send.chooseFolder"), ChooseFolder), "Settings.ChooseDownloadDir"))
            : PanelKit.Buttons(
                PanelKit.Button(T.Get("transfer.showInFolder"), () => Reveal(folder)),
                AutomationIds.Id(PanelKit.Button(T.Get("common.change"), ChooseFolder), "Settings.ChooseDownloadDir")));
        ((StackPanel)place.Children[0]).Children.Add(placeText);

        var settings = Model?.Settings;
        // Rename is shown when no rule is known. The value is set before the handler is added, so
        // showing it sends nothing.
        var collisionBox = AutomationIds.Id(Words.CollisionChoice(settings?.CollisionRule ?? CollisionRule.Rename), "Settings.Collision");
        collisionBox.SelectionChanged += (_, _) =>
        {
            if (collisionBox.SelectedValue is CollisionRule rule && rule != Model?.Settings?.CollisionRule)
                Change(new() { CollisionRule = rule });
        };
        var collision = PanelKit.Row(T.Get("settings.transfers.collision"), control: collisionBox);
        // PreserveMtime shows on unless it is explicitly false, so missing settings count as on.
        // AskBeforeReceiving below follows the same rule.
        var dates = PanelKit.Toggle(settings?.PreserveMtime != false, on => Change(new() { PreserveMtime = on }));
        var partial = PanelKit.Toggle(settings?.KeepPartialOnCancel == true, on => Change(new() { KeepPartialOnCancel = on }));

        // Builds a number box, a unit label and a switch for an optional limit. A stored value
        // above zero starts the switch on. Switching on sends the typed number in bytes; switching
        // off sends change(null), which the callers turn into a clear flag.
        FrameworkElement LimitBox(long? bytes, long unit, string id, string unitText, Func<long?, SettingsChange> change)
        {
            bool on = bytes is > 0;
            // When no limit is stored, 10 is offered as the starting number. A stored value is
            // shown in whole units.
            var number = AutomationIds.Id(new TextBox { Width = 80, Text = on ? WholeText(bytes!.Value, unit) : "10" }, id + "Value");
            var toggle = AutomationIds.Id(PanelKit.Toggle(on, value => Change(change(value ? WholeBytes(number.Text, unit) : null))), id);
            number.IsEnabled = on;
            // After each click, the box's editability follows the switch.
            toggle.Click += (_, _) => number.IsEnabled = toggle.IsChecked == true;
            void Commit()
            {
                // Typing only matters while the limit is on.
                if (toggle.IsChecked != true) return;

                // Invalid text is replaced with the stored value in units, or with 10 when none
                // was stored. It uses the snapshot taken when the page was built. For example,
                // "abc" in a 20 MB box turns back to "20".
                if (WholeBytes(number.Text, unit) is { } value) Change(change(value));
                else number.Text = bytes is > 0 ? WholeText(bytes.Value, unit) : "10";
            }

            number.LostKeyboardFocus += (_, _) => Commit();
            number.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) Commit();
            };
            return new StackPanel { Orientation = Orientation.Horizontal, Children = { number, new TextBlock { Text = unitText, VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0, 12, 0) }, toggle } };
        }

        // How many transfers run at once, one to eight.
        var parallel = AutomationIds.Id(Pick(Enumerable.Range(1, 8).Select(n => (n.ToString(System.Globalization.CultureInfo.CurrentCulture), n)), minWidth: 80), "Settings.Parallel");
        // Clamped to 1–8, so a stored 12 shows 8 and a missing value shows 4. It is set before the
        // handler is added.
        parallel.SelectedValue = Math.Clamp(Model?.Settings?.MaxParallelTransfers ?? 4, 1, 8);
        parallel.SelectionChanged += (_, _) =>
        {
            if (parallel.SelectedValue is int value && value != Model?.Settings?.MaxParallelTransfers)
                Change(new() { MaxParallelTransfers = value });
        };

        // How long a guest transfer may be resumed; a stored value snaps to the nearest choice above it.
        var resume = AutomationIds.Id(Pick([
            (T.Get("settings.privacy.history.off"), 0),
            (T.Format("duration.minutes", 5), 300),
            (T.Format("duration.minutes", 15), 900),
            (T.Format("duration.hours", 1), 3600),
        ], minWidth: 120), "Settings.GuestResume");
        // Examples: 200 shows 300, 600 shows 900, 4000 shows 3600, and -1 shows off. A missing
        // value shows 900.
        resume.SelectedValue = (Model?.Settings?.GuestResumeWindowSecs ?? 900) switch { <= 0 => 0, <= 300 => 300, <= 900 => 900, _ => 3600 };
        resume.SelectionChanged += (_, _) =>
        {
            // Only a value that differs from the service's current one is sent.
            if (resume.SelectedValue is int value && value != Model?.Settings?.GuestResumeWindowSecs)
                Change(new() { GuestResumeWindowSecs = value });
        };

        // Shows on unless the stored value is explicitly false.
        var alwaysAsk = AutomationIds.Id(PanelKit.Toggle(settings?.AskBeforeReceiving != false, on => Change(new() { AskBeforeReceiving = on })), "Settings.AskBeforeReceiving");
        var autoTrusted = AutomationIds.Id(PanelKit.Toggle(settings?.AutoAcceptTrusted == true, on => Change(new() { AutoAcceptTrusted = on })), "Settings.AutoAcceptTrusted");
        var autoText = AutomationIds.Id(PanelKit.Toggle(settings?.AutoAcceptText == true, on => Change(new() { AutoAcceptText = on })), "Settings.AutoAcceptText");
        // Removing the limit is sent as its own flag, not as a null byte count.
        var autoMax = LimitBox(settings?.AutoAcceptMaxBytes, MB, "Settings.AutoAcceptMax", T.New("settings.receiving.sizeUnit"),
            value => value.HasValue ? new() { AutoAcceptMaxBytes = value } : new() { NoAutoAcceptMaxBytes = true });
        var autoTotal = LimitBox(settings?.AutoAcceptBudgetBytes, MB, "Settings.AutoAcceptBudget", T.New("settings.receiving.sizeUnit"),
            value => value.HasValue ? new() { AutoAcceptBudgetBytes = value } : new() { NoAutoAcceptBudgetBytes = true });
        // This block is spread into the page right after the receiving card.
        UIElement[] receiving =
        [
            PanelKit.Header(T.New("settings.receiving.automatic")),
            PanelKit.Card(
                PanelKit.Row(T.Get("settings.transfers.askBeforeReceiving"), control: alwaysAsk),
                PanelKit.Row(T.New("settings.receiving.autoAcceptTrusted"), control: autoTrusted),
                PanelKit.Row(T.New("settings.receiving.autoAcceptText"), control: autoText),
                PanelKit.Row(T.New("settings.receiving.maxSize"), control: autoMax),
                PanelKit.Row(T.New("settings.receiving.budget"), control: autoTotal),
                PanelKit.Row(T.New("settings.receiving.openFolder"), control: AutomationIds.Id(PanelKit.Toggle(settings?.OpenFolderAfterReceive == true, on => Change(new() { OpenFolderAfterReceive = on })), "Settings.OpenFolderAfterReceive"))),
            PanelKit.Footer(T.New("settings.receiving.help")),
        ];

        // The two speed limits use Mbps units; the auto-accept limits above use MB.
        return PanelKit.Page(SectionTitle(SettingsSection.Transfers),
        [
            PanelKit.Header(T.Get("settings.transfers.receiving")),
            PanelKit.Card(
                place,
                collision,
                PanelKit.Row(T.Get("settings.transfers.keepDates"), control: dates),
                PanelKit.Row(T.Get("settings.transfers.keepPartialOnCancel"), control: partial)),
            PanelKit.Footer(T.Get("settings.transfers.help")),

            .. receiving,

            PanelKit.Header(T.Get("settings.transfers.speed")),
            PanelKit.Card(
                PanelKit.Row(T.Get("settings.transfers.limitUp"), control: LimitBox(settings?.SendLimitBps, Mbps, "Settings.LimitUp", T.Get("settings.transfers.limitUnit"),
                    value => value.HasValue ? new() { SendLimitBps = value } : new() { ClearSendLimit = true })),
                PanelKit.Row(T.Get("settings.transfers.limitDown"), control: LimitBox(settings?.ReceiveLimitBps, Mbps, "Settings.LimitDown", T.Get("settings.transfers.limitUnit"),
                    value => value.HasValue ? new() { ReceiveLimitBps = value } : new() { ClearReceiveLimit = true })),
                PanelKit.Row(T.Get("settings.transfers.parallel"), control: parallel)),
            PanelKit.Footer(T.Get("limits.noRelay")),

            PanelKit.Header(T.Get("guest.title")),
            PanelKit.Card(
                PanelKit.Row(T.Get("settings.guests.resume"), control: resume)),
        ]);
    }

    // A byte count as whole units, rounded, never below one.
    internal static string WholeText(long bytes, long unit)
        => Math.Max(1L, (bytes + unit / 2) / unit).ToString(System.Globalization.CultureInfo.InvariantCulture);

    // A typed whole number of units as bytes; spaces and digit-group apostrophes are ignored. Null for anything
    // that is not one to nine digits above zero.
    internal static long? WholeBytes(string text, long unit)
    {
        // Drops whitespace, straight apostrophes and typographic apostrophes, so "1 000" and
        // "1'000" both become "1000".
        string digits = new(text.Where(c => !char.IsWhiteSpace(c) && c is not ('\'' or '\u2019')).ToArray());
        // At most nine ASCII digits keeps the product inside long: 999,999,999 × 1,048,576 is
        // about 1.05e15. "0" and empty text give null. "12" with MB gives 12,582,912.
        return digits.Length is > 0 and <= 9 && digits.All(char.IsAsciiDigit)
            && long.Parse(digits, System.Globalization.CultureInfo.InvariantCulture) is > 0 and var value
            ? value * unit
            : null;
    }

    /// <summary>
    /// With SelectedValuePath "Tag", SelectedValue is the item's Tag, a boxed TValue. That is why
    /// the handlers test it with `is int`.
    /// </summary>
    static ComboBox Pick<TValue>(IEnumerable<(string Text, TValue Value)> items, double minWidth)
    {
        // MinWidth keeps short choices such as "1" from making a narrow box.
        var box = new ComboBox { MinWidth = minWidth, SelectedValuePath = "Tag" };
        foreach (var (text, value) in items)
            box.Items.Add(new ComboBoxItem { Content = text, Tag = value });
        return box;
    }

    /// <summary>
    /// Used by the show-in-folder button, with the folder path from the build-time snapshot.
    /// </summary>
    static void Reveal(string folder)
    {
        try
        {
            // Creates the folder first, so Explorer has something to open even if the folder was
            // deleted since it was chosen.
            Directory.CreateDirectory(folder);
            // The quotes keep a path with spaces as a single argument. Any exception from either
            // step ends the attempt without a message.
            Process.Start("explorer.exe", "\"" + folder + "\"");
        }
        catch
        {
        }
    }

    FrameworkElement PrivacyPage()
    {
        // The two listed identifiers show the Windows text, a missing or empty value shows
        // nothing, and any other value shows unsupported.
        var keyStore = Model?.Status?.KeyStore switch
        {
            "windows_credential_manager" or "windows" => T.Get("keystore.windows"),
            null or "" => "",
            _ => T.Get("keystore.unsupported"),
        };

        // Removing every trusted device asks first, then revokes each one.
        var removeAll = PanelKit.Button(T.Get("settings.devices.removeAll"), RemoveAll);
        // Enabled only when at least one device is known. With no model, the lifted comparison
        // null > 0 is false.
        removeAll.IsEnabled = Model?.Devices.Count > 0;

        // The history group appears only when a model exists; the trust and security groups are
        // always shown.
        return PanelKit.Page(SectionTitle(SettingsSection.Privacy),
        [
            .. Model is { } privacyModel ? new UIElement[]
            {
                PanelKit.Header(T.Get("settings.privacy.historyGroup")),
                PanelKit.Card(
                    PanelKit.Row(T.Get("settings.privacy.history"), control: HistorySettings.Retention(privacyModel, () => this)),
                    PanelKit.Row(T.Get("settings.privacy.clearHistory"), control: AutomationIds.Id(PanelKit.Button(T.Get("settings.privacy.clearHistory"), () => HistoryActions.ClearAsync(privacyModel.Service, this)), "Settings.ClearHistory"))),
                PanelKit.Footer(T.Get("settings.privacy.history.help") + " " + T.Get("history.footer")),
            } : [],
            PanelKit.Header(T.Get("settings.privacy.trust")),
            PanelKit.Card(PanelKit.Row(T.Get("settings.devices.removeAll"), control: removeAll)),
            PanelKit.Header(T.Get("settings.privacy.security")),
            PanelKit.Card(
                PanelKit.Row(T.Get("settings.privacy.keyStore"), keyStore),
                PanelKit.Row(T.Get("settings.privacy.reset"), control: AutomationIds.Id(PanelKit.Button(T.Get("settings.privacy.reset"), () => { if (Model is { } resetModel) IdentityReset.ResetAsync(resetModel, this); }), "Settings.ResetIdentity"))),
            PanelKit.Footer(T.Get("settings.privacy.facts")),
            PanelKit.Footer(T.Get("settings.privacy.limits")),
        ]);
    }

    void RemoveAll()
    {
        // Captured once, so the confirmation and the revocations use the same model.
        var model = Model;
        if (model is null) return;

        // Any answer except the confirm choice, including closing the dialog, returns without
        // revoking anything.
        if (MessageDialog.Ask(this, T.Get("settings.devices.removeAll.title"),
            T.Get("settings.devices.removeAll.text"), MessageBoxImage.Warning, MessageBoxResult.Cancel,
            (T.Get("device.remove.confirm"), MessageBoxResult.OK),
            (T.Get("common.cancel"), MessageBoxResult.Cancel)) != MessageBoxResult.OK) return;

        // Loops over a copy made by ToList, since revoking may change the live collection. Each
        // revocation starts separately through BeamModel.Run and is labelled with that device's
        // display name.
        foreach (var device in model.Devices.ToList())
            BeamModel.Run(() => model.Service.RevokeDeviceAsync(device.DeviceId), this, device.DisplayName, "RemoveAll");
    }
}
