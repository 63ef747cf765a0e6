/*
 * Builds the host side of the guest flow: the intro with three ways to invite, the invitation
 * views for a code, a text or nearby discovery, the expired view, and the incoming request the
 * host approves or rejects. Each step resets or sets the shared fields _pairingId, _onClose and
 * _session, then passes a body and footer buttons to Show. A step with a countdown calls Countdown
 * before Show and StartClock after it, because Show clears the running tick. _onClose holds what
 * closing the window should withdraw at the far end. Async invitations check IsClosed after each
 * await, so a window closed mid-call undoes what was just set up instead of drawing into it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Text;
using BrivaTia.Views;
using BrivaTia.Foundation;
using BrivaTia.Shell;
using BrivaTia.ViewModels;
using BrivaTia.Pairing;

namespace BrivaTia.Guests;

public sealed partial class GuestWindow
{
    // MARK: Create

    internal void ShowIntro(string? problem = null)
    {
        // Clearing all three fields means closing the window from the intro runs nothing at the
        // far end, even after an expired or failed step.
        _onClose = null;
        _pairingId = null;
        _session = null;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Strings.Get("guest.title")));
        body.Children.Add(DialogKit.Line(Strings.Get("guest.lead")));
        body.Children.Add(Fact(Strings.Get("guest.fact.temporary")));
        body.Children.Add(Fact(Strings.Get("guest.fact.approve")));
        body.Children.Add(Fact(Strings.Get("guest.fact.direct")));
        // An explicit problem always wins; otherwise a non-null ServiceGate result turns into the
        // generic service-off message, and null means no gate.
        var gate = problem ?? (PairingWindow.ServiceGate(Model.Settings) is not null
            ? Strings.Get("guest.service.off")
            : null);
        var code = DialogKit.Plain(Strings.Get("guest.invite.code"), () => InviteByCode());
        AutomationProperties.SetAutomationId(code, "inviteCode");
        // Only the code invitation is disabled while a gate is set; the text and nearby buttons
        // stay usable.
        code.IsEnabled = gate is null;
        var text = DialogKit.Plain(Strings.Get("guest.invite.text"), () => InviteByText());
        AutomationProperties.SetAutomationId(text, "inviteText");
        var nearby = DialogKit.Plain(Strings.Get("guest.invite.nearby"), () => InviteNearby());
        AutomationProperties.SetAutomationId(nearby, "inviteNearby");
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Right and bottom margins space the choices the same way whether they fit on one row or
        // wrap.
        foreach (var choice in new[] { code, text, nearby })
        {
            choice.Margin = new Thickness(0, 0, 8, 8);
            row.Children.Add(choice);
        }

        body.Children.Add(new TextBlock { Text = Strings.Get("guest.invite"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 16, 0, 0) });
        body.Children.Add(row);

        // While a gate is set, the callout takes the place of the quiet service note.
        if (gate is not null)
        {
            body.Children.Add(Callout(gate));
        }
        else
        {
            body.Children.Add(DialogKit.Quiet(Strings.Get("guest.service.note"), 2));
        }

        Title = Strings.Get("guest.title");
        // The intro has no left control and only a Cancel button; IsBusy counts this step as idle.
        Show(GuestStep.Intro, body, null, CancelButton());
    }

    /// <summary>
    /// Unlike the text and nearby routes, the code route first goes through ServiceReady and passes
    /// itself as the retry, so the notice step can run it again after consent.
    /// </summary>
    private async Task InviteByCode()
    {
        // The comparison is with false because ServiceReady returns bool?: false stops, null means
        // go ahead, and no path returns true.
        if (await ServiceReady(() => InviteByCode()) == false)
        {
            return;
        }

        GuestInvitation invitation;
        try
        {
            // A BeamException goes to Failed with intro: true, so service-off codes return to the
            // intro with a callout and other errors become the failed step.
            invitation = await Service.CreateGuestInvitationAsync(GuestVia.Code);
        }
        catch (BeamException e)
        {
            if (!IsClosed)
            {
                Failed(e.Error, intro: true);
            }

            return;
        }

        if (IsClosed)
        {
            // Withdraw the request that was just set up while the window was on the way out.
            if (invitation.PairingId is { } gone)
            {
                _ = Quietly(() => Service.CancelPairingAsync(gone));
            }

            return;
        }

        // The id is kept even when no code is found yet, so OnCode can match it while the Waiting
        // step is shown.
        _pairingId = invitation.PairingId;
        if (_pairingId is { } id)
        {
            // The pairing record is asked first; ActivePairingCode is used only when its PairingId
            // equals this id, so a code held for another pairing is never shown.
            var code = Service.GetPairing(id)?.Code
                ?? (Service.ActivePairingCode is { } held && held.PairingId == id ? held : null);
            if (code is not null)
            {
                ShowCode(code);
                return;
            }
        }

        // With no code yet, Waiting is shown with host: true, and its close action cancels the
        // _pairingId set just above.
        ShowWaiting(Strings.Get("state.connecting"), host: true);
    }

    /// False when the step shown already says why the flow cannot go on; null when it may.
    private async Task<bool?> ServiceReady(Func<Task> again, bool join = false)
    {
        // Loading the settings first lets ServiceGate and PairingServiceEnabled below see loaded
        // values instead of null.
        if (Model.Settings is null)
        {
            await Model.LoadSettingsAsync();
        }

        // The load was awaited, so the window may have closed in the meantime; false then stops
        // the caller before it draws anything.
        if (IsClosed)
        {
            return false;
        }

        // The user goes back to the screen the route started from, join or intro, with the
        // service-off message as its problem.
        if (PairingWindow.ServiceGate(Model.Settings) is not null)
        {
            if (join)
            {
                ShowJoin(Strings.Get("guest.service.off"));
            }
            else
            {
                ShowIntro(Strings.Get("guest.service.off"));
            }

            return false;
        }

        // Without recorded consent the notice step is shown with `again` as its continuation, so
        // the original action reruns once the user accepts.
        if (!Preferences.Shared.PairingServiceAccepted)
        {
            ShowNotice(again, join);
            return false;
        }

        // The service setting is switched on only after consent; a failure here goes to Failed,
        // with intro set only for the host route.
        if (Model.Settings?.PairingServiceEnabled != true)
        {
            try
            {
                await Model.ChangeSettingsAsync(new SettingsChange { PairingServiceEnabled = true });
            }
            catch (BeamException e)
            {
                if (!IsClosed)
                {
                    Failed(e.Error, intro: !join);
                }

                return false;
            }
        }

        // null tells the caller it may go on.
        return null;
    }

    private void ShowNotice(Func<Task> then, bool join)
    {
        // Nothing exists at the far end yet, so closing from the notice withdraws nothing.
        _onClose = null;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Strings.Get("service.notice.title")));
        body.Children.Add(DialogKit.Line(Strings.Get("service.notice.text")));
        body.Children.Add(DialogKit.Line(Strings.Get("service.notice.sees"), 8));
        body.Children.Add(DialogKit.Line(Strings.Get("service.notice.direct"), 8));
        // Cancel leads back to the starting step of whichever route asked, instead of closing the
        // window.
        var back = DialogKit.Plain(Strings.Get("common.cancel"), () =>
        {
            if (join)
            {
                ShowJoin();
            }
            else
            {
                ShowIntro();
            }
        });
        back.IsCancel = true;
        // Resume is started without being awaited; it handles the ChangeSettingsAsync errors
        // itself.
        var continueButton = DialogKit.Accent(Strings.Get("service.notice.continue"), () => _ = Resume());
        continueButton.IsDefault = true;
        Title = Strings.Get("service.notice.title");
        Show(GuestStep.Notice, body, null, back, continueButton);

        // Consent is saved before the service is enabled, so the notice is not shown again even if
        // enabling fails. `then` re-enters the original action, which runs ServiceReady again from
        // the top and now gets null.
        async Task Resume()
        {
            Preferences.Shared.PairingServiceAccepted = true;
            try
            {
                if (Model.Settings?.PairingServiceEnabled != true)
                {
                    await Model.ChangeSettingsAsync(new SettingsChange { PairingServiceEnabled = true });
                }
            }
            catch (BeamException e)
            {
                if (!IsClosed)
                {
                    Failed(e.Error, intro: !join);
                }

                return;
            }

            await then();
        }
    }

    internal void ShowCode(PairingCode code)
    {
        _pairingId = code.PairingId;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Strings.Get("guest.invitation.title")));
        var codeRow = new DockPanel();
        var copyCode = DialogKit.CopyButton(() => code.Code);
        DockPanel.SetDock(copyCode, Dock.Right);
        codeRow.Children.Add(copyCode);
        // CodeDisplay is shown when it is non-empty, with the raw code as fallback; the copy
        // button always copies the raw Code.
        codeRow.Children.Add(DialogKit.Code(code.CodeDisplay.Length > 0 ? code.CodeDisplay : code.Code, code.Code));
        body.Children.Add(codeRow);
        // The end is EndsAt when it is given; otherwise it is now plus Seconds, at least one. For
        // example, Seconds 0 gives Clock() + 1 s, so ShowExpired follows after one tick.
        Countdown(body,
            code.EndsAt ?? Clock() + TimeSpan.FromSeconds(Math.Max(1, code.Seconds)),
            left => Strings.Count("code.expires", left),
            ShowExpired);
        body.Children.Add(DialogKit.Line(Strings.Get("guest.invitation.text"), 12));
        body.Children.Add(DialogKit.Quiet(Strings.Get("guest.invitation.once"), 8));
        body.Children.Add(DialogKit.Quiet(Strings.Get("guest.service.note"), 8));
        Title = Strings.Get("guest.invitation.title");
        Show(GuestStep.Code, body, null, CancelButton());
        // The id is captured locally, so the close action cancels this pairing even if _pairingId
        // changes later.
        var id = code.PairingId;
        _onClose = () => Service.CancelPairingAsync(id);
        // StartClock must follow Show, because Show stops the clock and clears the tick that
        // Countdown prepared.
        StartClock();
    }

    internal void OnCode(PairingCode code)
    {
        // A late code is applied only to the pending pairing and only while the window still
        // waits, so a stale or foreign code never replaces another step.
        if (code.PairingId == _pairingId && Step == GuestStep.Waiting)
        {
            ShowCode(code);
        }
    }

    private async Task InviteByText()
    {
        GuestInvitation invitation;
        try
        {
            invitation = await Service.CreateGuestInvitationAsync(GuestVia.Text);
        }
        catch (BeamException e)
        {
            if (!IsClosed)
            {
                Failed(e.Error, intro: true);
            }

            return;
        }

        // A window closed meanwhile closes the pairing through ClosePairingAsync, which takes no
        // id, unlike the code route.
        if (IsClosed)
        {
            _ = Quietly(() => Service.ClosePairingAsync());
            return;
        }

        // A null invitation text becomes an empty string, so the box and the copy button always
        // have a value.
        var text = invitation.InvitationText ?? "";
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Strings.Get("guest.invitation.title")));
        body.Children.Add(DialogKit.Line(Strings.Get("guest.invitation.textHow")));
        var box = Ui.Selectable(text, 12, true, Ui.Monospace);
        AutomationProperties.SetName(box, Strings.Get("guest.invitation.title"));
        AutomationProperties.SetAutomationId(box, "invitationText");
        // Longer invitation texts scroll once the box reaches 120 pixels.
        var field = new ScrollViewer { Content = box, MaxHeight = 120 };
        var frame = DialogKit.GreyBox(field);
        frame.Margin = new Thickness(0, 12, 0, 0);
        body.Children.Add(frame);
        // A null Seconds falls back to a 60-second countdown.
        Countdown(body,
            Clock() + TimeSpan.FromSeconds(invitation.Seconds ?? 60),
            left => Strings.Count("code.expires", left),
            ShowExpired);
        body.Children.Add(DialogKit.Quiet(Strings.Get("guest.invitation.once"), 8));

        var copy = DialogKit.CopyButton(() => text, Strings.Get("invite.copy"));
        copy.MinWidth = 96;
        Title = Strings.Get("guest.invitation.title");
        // The copy button comes before Cancel, and FooterButtons lists them in that order.
        Show(GuestStep.InvitationText, body, null, copy, CancelButton());
        _onClose = () => Service.ClosePairingAsync();
        StartClock();
    }

    private async Task InviteNearby()
    {
        GuestInvitation invitation;
        try
        {
            invitation = await Service.CreateGuestInvitationAsync(GuestVia.Nearby);
        }
        catch (BeamException e)
        {
            if (!IsClosed)
            {
                Failed(e.Error, intro: true);
            }

            return;
        }

        if (IsClosed)
        {
            _ = Quietly(() => Service.ClosePairingAsync());
            return;
        }

        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Strings.Get("guest.invite.nearby")));
        body.Children.Add(DialogKit.Line(Strings.Get("guest.invitation.nearby")));
        // The turn-on card appears whenever the status does not report LAN visibility as true,
        // including when Status is null.
        if (Service.Status?.LanVisible != true)
        {
            var turnOn = DialogKit.Plain(Strings.Get("add.nearby.turnOn"), () => _ = Ask.RunAsync(this, () => Model.ChangeSettingsAsync(new SettingsChange { LanVisible = true })));
            AutomationProperties.SetAutomationId(turnOn, "turnOnVisible");
            var visible = Ui.Card(Ui.Row(Strings.Get("settings.network.visible"), null, turnOn));
            visible.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(visible);
        }

        Countdown(body,
            Clock() + TimeSpan.FromSeconds(invitation.Seconds ?? 60),
            left => Strings.Count("code.expires", left),
            ShowExpired);
        body.Children.Add(DialogKit.Quiet(Strings.Get("guest.invitation.once"), 8));
        Title = Strings.Get("guest.invite.nearby");
        Show(GuestStep.Nearby, body, null, CancelButton());
        _onClose = () => Service.ClosePairingAsync();
        StartClock();
    }

    private void ShowExpired()
    {
        // _onClose is cleared before the direct cancel, so OnClosing does not cancel the same
        // pairing a second time.
        _onClose = null;
        // The cancel is sent only while a pairing id is held.
        if (_pairingId is { } id)
        {
            _ = Quietly(() => Service.CancelPairingAsync(id));
        }

        _pairingId = null;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Strings.Get("guest.invitation.title")));
        body.Children.Add(DialogKit.Line(Strings.Get("guest.invitation.expired")));
        // A new invitation starts again from the intro rather than reissuing the same kind.
        var again = DialogKit.Accent(Strings.Get("guest.invitation.new"), () => ShowIntro());
        again.IsDefault = true;
        Title = Strings.Get("guest.invitation.title");
        Show(GuestStep.Expired, body, null, CancelButton(), again);
    }

    // MARK: Accept

    internal void ShowRequest(PairingRequest request)
    {
        // The peer name is kept so later error texts, such as cancelled_by_peer in GuestError, can
        // name the device.
        _pairingId = request.PairingId;
        _peerName = request.PeerName;
        var body = DialogKit.Column();
        var named = Strings.Format("guest.request.title", request.PeerName);
        body.Children.Add(DialogKit.Heading(named));
        // An empty OS text shows the unknown-OS label instead.
        var os = DevicesViewModel.OsText(request.PeerOs);
        var card = Ui.Card(
            Ui.Row(Strings.Get("request.name"), null, Value(request.PeerName)),
            Ui.Row(Strings.Get("request.os"), null, Value(os.Length > 0 ? os : Strings.Get("device.os.unknown"))),
            Ui.Row(Strings.Get("request.fingerprint"), null, Value(DialogKit.ShortFingerprint(request.Fingerprint), monospace: true)));
        card.Margin = new Thickness(0, 4, 0, 0);
        body.Children.Add(card);
        body.Children.Add(DialogKit.Line(Strings.Get("guest.request.text"), 12));
        // A zero or negative approval window falls back to 60 seconds; when the countdown runs
        // out, the request is rejected as if Reject had been pressed.
        Countdown(body,
            Clock() + TimeSpan.FromSeconds(request.ApprovalWindowSecs > 0 ? request.ApprovalWindowSecs : 60),
            left => Strings.Count("request.window", left),
            () => Answer(approve: false));
        // Reject is both the default and the cancel button, and Approve is the plain one, so only
        // a deliberate click approves.
        var reject = DialogKit.Accent(Strings.Get("request.reject"), () => Answer(approve: false));
        reject.IsDefault = true;
        reject.IsCancel = true;
        var approve = DialogKit.Plain(Strings.Get("request.approve"), () => Answer(approve: true));
        Title = named;
        Show(GuestStep.Request, body, null, approve, reject);
        var id = request.PairingId;
        // Closing the window while the request is shown answers it with a rejection.
        _onClose = () => Service.ApprovePairingAsync(id, false);
        StartClock();
        // The window is brought forward unless FocusGate is holding; Reject takes focus either
        // way.
        if (!FocusGateHolds())
        {
            Activate();
        }

        reject.Focus();
    }

    private static bool FocusGateHolds() => FocusGate.IsHolding;

    internal async Task Answer(bool approve)
    {
        // The method acts only while a request is on screen and an id is held; approving switches
        // to Waiting before the call, so a repeated approve finds another step.
        if (_pairingId is not { } id || Step != GuestStep.Request)
        {
            return;
        }

        // Clearing _onClose and stopping the clock keep a close or the countdown from sending a
        // second answer while this one is in flight.
        _onClose = null;
        _clock.Stop();
        if (approve)
        {
            ShowWaiting(Strings.Get("state.verifyingIdentity"), host: true);
        }

        try
        {
            await Service.ApprovePairingAsync(id, approve);
        }
        catch (BeamException e)
        {
            if (!IsClosed)
            {
                Failed(e.Error, intro: false);
            }

            return;
        }

        if (!approve)
        {
            // A rejection closes the window once the call returns; an approval stays on the
            // waiting step.
            Close();
        }
    }
}
