// Diagnostics — the answer to "why can't I reach it", one place, plain words.
//
// Design — a list of what decisions are made from, green check / warning triangle, in the
//          order a person reads a sentence: this computer, the network, then what is going on.
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;
using BrivaTia.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrivaTia.Main;

/// <summary>
/// A window that turns one diagnostics snapshot from the model's service into grouped status lines,
/// each with a check or warning mark, and keeps a plain-text copy of the same page for the
/// clipboard. At most one instance is open; it is held in a static field and cleared when it
/// closes. Data reaches Fill from three paths: Reload on load, the service's DiagnosticsUpdated
/// event, and the reflector check after consent. Each Fill clears the page and the report and
/// rebuilds both, in the order this computer, local network, internet, service, each device, then
/// tips. Line appends its report text as soon as it is built, and Group then inserts a blank line
/// and the title in front of the lines just appended.
/// </summary>
public sealed class DiagnosticsWindow : Window
{
    /// <summary>
    /// The one open window; the factory in ShowSingle stores it here, and Closed clears it.
    /// </summary>
    static DiagnosticsWindow? s_shared;

    // Shown or brought forward — never a second one.
    public static void ShowSingle(BeamModel model)
    {
        if (model == null) return;
        // Hands over a getter for the shared instance, a factory that creates a window and stores
        // it in s_shared, and the action that presents the window.
        WindowClosing.ShowSingle(() => s_shared, () => s_shared = new DiagnosticsWindow(model), (window) => window.Present());
    }

    readonly BeamModel _model;
    readonly StackPanel _body = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
    /// <summary>
    /// The plain-text mirror of the page: the version, then a blank line and title per shown group,
    /// one entry per status line, and the tips. Copy joins these entries with newlines.
    /// </summary>
    readonly List<string> _report = new List<string>();
    /// <summary>
    /// The snapshot most recently passed to Fill; null until the first fill. A failed Reload leaves
    /// it unchanged.
    /// </summary>
    Client.Diagnostics? _diagnostics;

    internal static DiagnosticsWindow? Current => s_shared;       // its own automation
    internal Client.Diagnostics? Shown => _diagnostics;
    internal string Report => string.Join(Environment.NewLine, _report);

    internal DiagnosticsWindow(BeamModel model)
    {
        _model = model;
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T.Get("diag.title");
        Width = 560; Height = 640; MinHeight = 360;               // the explanations run longer
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var copy = AutomationIds.Id(new Button { Content = T.Get("diag.copy"), MinWidth = 96 }, "Diagnostics.Copy");
        copy.Click += (_, _) =>                                   // the whole page, one clipboard
        {
            // Any clipboard exception is ignored, so the click then just does nothing.
            try { Clipboard.SetText(Report); } catch { }
        };

        var close = new Button { Content = T.Get("common.close"), MinWidth = 96, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => WindowClosing.CloseSafely(this);

        Content = new DockPanel
        {
            Children =
            {
                new Border
                {
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { copy, close }
                    },
                    Padding = new Thickness(24, 16, 24, 16),
                    Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))
                }.Also(border => DockPanel.SetDock(border, Dock.Bottom)),
                AutomationIds.Id(_body.Scrolling(), "Diagnostics.Body"),
            }
        };

        // Placeholder until Reload, or an update from the service, calls Fill.
        _body.Children.Add(SettingsKit.Secondary(T.Get("core.starting")));

        // A named local, so the exact same delegate can be unsubscribed when the window closes.
        void updated(object? sender, Client.Diagnostics d) => Fill(d);              // a check may run beside this window being open
        model.Service.DiagnosticsUpdated += updated;
        Closed += (_, _) =>
        {
            model.Service.DiagnosticsUpdated -= updated;
            // Only clears the shared slot if it still points at this window.
            if (ReferenceEquals(s_shared, this)) s_shared = null;
        };

        Loaded += async (_, _) => await Reload();
    }

    internal async Task Reload()
    {
        // On a BeamException, the code is logged and the page shows only the error sentence, but
        // _report is not cleared, so Copy still returns the last successful report.
        try { Fill(await _model.Service.GetDiagnosticsAsync()); }
        catch (BeamException ex)
        {
            ErrorLog.Note(ex.Code);
            _body.Children.Clear();
            _body.Children.Add(SettingsKit.Secondary(ErrorText.ForCore(ex.Error)));
        }
    }

    /// <summary>
    /// Rebuilds everything from nothing, so repeated updates never stack. Group order in the body
    /// matches the report order.
    /// </summary>
    void Fill(Client.Diagnostics d)
    {
        _diagnostics = d;
        _body.Children.Clear();
        _report.Clear();
        _report.Add("BrivaTia " + AppInfo.Version);

        var settings = _model.Settings;
        // The listening port is reused in the port line and in two of the tips.
        var port = d.Listening.Port;

        Group(T.Get("diag.group.thisComputer"),
            Line(d.Listening.Bound, T.Get(d.Listening.Bound ? "diag.identity.ok" : "diag.identity.missing")),
            Line(d.Listening.Bound, T.Format("diag.port", port)));

        // Loopback interfaces are excluded here, and so from the interface list, the VPN warning
        // and every address check below.
        var interfaces = d.Interfaces.Where(i => !i.Loopback).ToList();
        Group(T.Get("diag.group.local"),
            Line(interfaces.Count > 0, T.Format("diag.local.interfaces", string.Join(", ", interfaces.Select(i => i.Name)))),
            Line(d.Mdns.Announcing, T.Get(d.Mdns.Announcing ? "diag.local.visible.on" : "diag.local.visible.off")),
            interfaces.Any(i => i.VpnLike) ? Line(false, T.Get("diag.local.vpn")) : null);

        var addresses = interfaces.SelectMany(i => i.Addresses).ToList();
        // `is "global" or "public"` binds to Kind only, so this means ipv6 AND (global or public).
        var ipv6 = addresses.Any(a => a.Family == "ipv6" && a.Kind is "global" or "public");
        var ipv4Public = addresses.Any(a => a.Family == "ipv4" && a.Kind is "public" or "global");
        // The internet-off warning appears unless settings exist and InternetReachable is true.
        // Null lines from Reflector or PortMappingLine simply drop out in Group.
        Group(T.Get("diag.group.internet"),
            settings?.InternetReachable == true ? null : Line(false, T.Get("diag.internet.off")),
            Line(ipv6, T.Get(ipv6 ? "diag.ipv6.yes" : "diag.ipv6.no")),
            Line(ipv4Public, T.Get(ipv4Public ? "diag.ipv4.public" : "diag.ipv4.private")),
            Reflector(d.Reflector),
            PortMappingLine(d.PortMapping));

        // Fixed lines: the service group does not depend on the snapshot.
        Group(T.Get("diag.group.service"),
            Line(true, T.Get("diag.service.idle")),
            Line(false, T.Get("diag.presence.off")));

        foreach (var device in d.Devices)
        {
            // Per device: a last-seen line, the addresses of the last attempt (marked fine only
            // without an error), and a failure line when it errored.
            var lines = new List<FrameworkElement?>
            {
                device.LastConnectedAt is { } last ? Line(true, T.Format("diag.device.lastSeen", Words.Date(BeamTime.FromUnix(last)))) : null
            };
            if (device.LastAttempt is { } attempt)
            {
                lines.Add(Line(attempt.Error == null, T.Format("diag.device.tried", string.Join(", ", attempt.Addresses.Select(a => a.Address)))));
                if (attempt.Error != null)
                    lines.Add(Line(false, T.Get("diag.device.result")));
            }
            // With no history at all, one reachability sentence is shown instead. It is marked
            // fine only for LocalDirect or InternetDirect; any other value reads as Checking.
            if (lines.All(line => line == null))
                lines = new List<FrameworkElement?> { Line(device.Reachability == Reachability.LocalDirect || device.Reachability == Reachability.InternetDirect,
                    Words.Text(device.Reachability switch
                    {
                        Reachability.LocalDirect => Reach.LocalDirect,
                        Reachability.InternetDirect => Reach.InternetDirect,
                        Reachability.NotReachable => Reach.NotReachable,
                        _ => Reach.Checking,
                    }, device.Name)) };
            Group(T.Format("diag.group.device", device.Name), lines.ToArray());
        }

        // The tips header goes to the page only; the tips themselves are copied into the report
        // without a title.
        _body.Children.Add(SettingsKit.Header(T.Get("diag.howto.title")));
        string[] tips =
        {
            T.Get("diag.howto.same"),
            T.Format("diag.howto.ipv6", port),
            T.Format("diag.howto.forward", port),
            T.Get("diag.howto.limits"),
            T.Get("limits.router"),
        };
        foreach (var tip in tips)
        {
            var note = SettingsKit.Secondary(tip);
            note.Margin = new Thickness(2, 4, 0, 0);
            _body.Children.Add(note);
            _report.Add(tip);
        }
        _body.Apply();
    }

    // The NAT-PMP state in one plain line — the port it claimed, or why it did not — without
    // which a person behind a router is left to guess whose mapping made them reachable.
    FrameworkElement? PortMappingLine(PortMapping? mapping) => mapping?.State switch
    {
        null => null,
        PortMappingState.Mapped => Line(true, T.Format("diag.portMapping.ok",
            mapping.ExternalAddress is { } external && external.LastIndexOf(':') is var colon and > 0
                ? external[(colon + 1)..] : mapping.InternalPort.ToString(System.Globalization.CultureInfo.CurrentCulture))),
        PortMappingState.Unsupported or PortMappingState.Failed or PortMappingState.BehindAnotherNat
            => Line(false, T.Get("diag.portMapping.failed")),
        PortMappingState.Off => null,                                              // already said above
        _ => Line(false, T.Get("diag.portMapping.off")),
    };

    /// <summary>
    /// Returns null when the reflector is not configured or the service is not deployed, so the
    /// internet group just omits it.
    /// </summary>
    FrameworkElement? Reflector(DiagReflector reflector)
    {
        if (reflector.State == "not_configured" || !_model.ServiceDeployed) return null;
        var text = reflector.State switch
        {
            "asking" => T.Get("diag.reflector.asking"),
            "answered" => T.Format("diag.reflector.answered", reflector.PublicAddress ?? ""),
            "no_answer" => T.Get("diag.reflector.noAnswer"),
            _ => _model.ServiceSwitchedOff ? T.Get("diag.reflector.serviceOff") : T.Get("diag.reflector.notAsked"),
        };
        var line = Line(reflector.State == "answered", text);
        // No Check button while a question is in flight or while the service is switched off.
        if (reflector.State == "asking" || _model.ServiceSwitchedOff) return line;

        var check = AutomationIds.Id(new Button { Content = T.Get("diag.check"), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }, "Diagnostics.Check");
        check.Click += (_, _) => Check();
        // The button is docked right and the line fills the rest; it still counts as one element
        // with one report entry for Group.
        return new DockPanel { Children = { check.Also(b => DockPanel.SetDock(b, Dock.Right)), line } };
    }

    // "Check again" next to "why can't I reach this machine" — one consent, then the
    // service's answer shown in place.
    internal async Task Check()
    {
        // Consent is asked only until it is given once; afterwards the preference skips this
        // dialog.
        if (!Preferences.Shared.PairingServiceAccepted)
        {
            // Local sharing never asks, but checking which address strangers could reach DOES
            // contact the service — so ask once, in so many words, about the permission too.
            var answer = MessageDialog.Ask(this, T.Get("service.notice.title"),
                string.Join(Environment.NewLine + Environment.NewLine,
                    T.Get("service.notice.text"), T.Get("service.notice.sees"), T.Get("service.notice.direct")),
                MessageBoxImage.Information, MessageBoxResult.OK,
                new[] { (T.Get("service.notice.continue"), MessageBoxResult.OK), (T.Get("common.cancel"), MessageBoxResult.Cancel) });
            // Anything but OK, including closing the dialog, leaves the page untouched.
            if (answer != MessageBoxResult.OK) return;
            Preferences.Shared.PairingServiceAccepted = true;
        }
        // UseServiceAsync runs before the reflector is asked, and the answer's full snapshot goes
        // through Fill, replacing the whole page.
        await BeamModel.Run(async () =>
        {
            await _model.UseServiceAsync(this);
            Fill(await _model.Service.AskReflectorAsync());
        }, this, fallbackActionName: "Check");
    }

    /// <summary>
    /// Null lines are dropped; a group with nothing left adds neither a header nor a report title.
    /// </summary>
    void Group(string title, params FrameworkElement?[] lines)
    {
        var shown = lines.Where(l => l != null).ToArray()!;
        if (shown.Length == 0) return;
        _body.Children.Add(SettingsKit.Header(title));
        _body.Children.Add(SettingsKit.Card(shown));
        // Each shown element has already appended exactly one report entry, so the title belongs
        // just before the last shown.Length entries. Example: [version, a, b] with two shown lines
        // inserts at 1, giving [version, "", title, a, b].
        _report.InsertRange(_report.Count - shown.Length, new[] { "", title });
    }

    // A round status mark and a sentence; wrapping, because the sentence is short in one
    // language and a whole page in the next.
    FrameworkElement Line(bool fine, string text)
    {
        // Two icon glyphs chosen by fine, drawn in the icon style and aligned to the first line of
        // wrapped text.
        var mark = new TextBlock
        {
            Text = fine ? "\uE73E" : "\uE7BA",
            Style = Ui.IconStyle,
            FontSize = 14,
            Width = 28,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        // Resource references, so the success or caution colour follows theme changes.
        mark.SetResourceReference(TextBlock.ForegroundProperty, fine ? "SystemFillColorSuccessBrush" : "SystemFillColorCautionBrush");
        AutomationProperties.SetName(mark, "");         // a screen reader keeps the sentence, not the glyph
        var sentence = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        var panel = new DockPanel { Margin = new Thickness(16, 10, 16, 10) };
        DockPanel.SetDock(mark, Dock.Left);
        panel.Children.Add(mark);
        panel.Children.Add(sentence);
        // Both prefixes are six characters wide, so copied sentences line up.
        _report.Add((fine ? "  ok  " : "  !   ") + text);
        return panel;
    }
}
