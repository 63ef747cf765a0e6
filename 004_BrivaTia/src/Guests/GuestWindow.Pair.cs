/*
 * Covers the later steps of the flow: comparing verification codes, the pairing result, the live
 * guest session with file and text sending, and the ended and failed views, plus the mapping of
 * service error codes to guest wording. Each step goes through Show and sets _onClose to what
 * closing should withdraw: a declined confirmation while comparing, or ending the session once it
 * runs. ShowResult and OnEnded compare the pairing or session id with the window's fields, so
 * events for other flows are ignored. Failed sends service-off errors back to the intro when
 * asked, and all other errors to ShowFailed through GuestError.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Text;
using BrivaTia.Views;
using BrivaTia.Foundation;
using BrivaTia.Platform;
using BrivaTia.Shell;
using BrivaTia.ViewModels;
using BrivaTia.Pairing;

namespace BrivaTia.Guests;

public sealed partial class GuestWindow
{
    internal void ShowCompare(PairingVerification verify)
    {
        _pairingId = verify.PairingId;
        _peerName = verify.PeerName;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Strings.Get("guest.title")));
        body.Children.Add(DialogKit.Line(Strings.Format("guest.verify.text", verify.PeerName)));
        // The formatted CodeDisplay is shown when it is non-empty, falling back to the raw Code.
        body.Children.Add(DialogKit.Code(verify.CodeDisplay.Length > 0 ? verify.CodeDisplay : verify.Code, verify.Code));
        body.Children.Add(DialogKit.Quiet(Strings.Get("pair.warning"), 8));
        // The mismatch button is the left control; Cancel and Match sit in the main button group.
        var mismatch = DialogKit.Plain(Strings.Get("pair.noMatch"), () => Confirm(false));
        var back = CancelButton();
        var match = DialogKit.Accent(Strings.Get("pair.match"), () => Confirm(true));
        Title = Strings.Get("guest.title");
        Show(GuestStep.Compare, body, mismatch, back, match);
        var id = verify.PairingId;
        // Closing during the comparison tells the service the codes were not confirmed.
        _onClose = () => Service.ConfirmPairingAsync(id, false);
        // Match becomes the default only after two seconds, and only if the comparison is still
        // shown, so an early Enter cannot confirm codes that were not yet read. The timer is
        // stored in _delay so that Show and OnClosing can stop it.
        _delay = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // The local copy lets the tick stop its own timer even if a later comparison replaces
        // _delay.
        var delay = _delay;
        delay.Tick += (_, _) =>
        {
            delay.Stop();
            if (Step == GuestStep.Compare)
            {
                match.IsDefault = true;
            }
        };
        delay.Start();
        if (!FocusGateHolds())
        {
            Activate();
        }
    }

    internal async Task Confirm(bool matches)
    {
        // The method acts only while the comparison is on screen for a held pairing, so a second
        // click after the step has changed does nothing.
        if (_pairingId is not { } id || Step != GuestStep.Compare)
        {
            return;
        }

        // On a match, the Confirmed step sets _onClose back to a decline while the peer answers;
        // on a mismatch it stays cleared.
        _onClose = null;
        if (matches)
        {
            var body = DialogKit.Column();
            body.Children.Add(DialogKit.Heading(Strings.Format("guest.verify.waiting", _peerName)));
            var bar = new ProgressBar
            {
                IsIndeterminate = !ReducedMotion.IsOn,
                Height = 3,
                MinHeight = 3,
                Margin = new Thickness(0, 8, 0, 0),
            };
            Palette.Brush(bar, TemplatedControl.ForegroundProperty, "BeamFillBrush");
            body.Children.Add(bar);
            Show(GuestStep.Confirmed, body, null, CancelButton());
            _onClose = () => Service.ConfirmPairingAsync(id, false);
        }

        try
        {
            await Service.ConfirmPairingAsync(id, matches);
        }
        catch (BeamException e)
        {
            if (!IsClosed)
            {
                Failed(e.Error, intro: false);
            }

            return;
        }

        // A mismatch leads to the failed step once the call returns; a match stays on Confirmed
        // until a result arrives.
        if (!matches && !IsClosed)
        {
            ShowFailed(Strings.Get("pair.failed.text"));
        }
    }

    // MARK: Result

    internal void ShowResult(PairingResult result)
    {
        // Results without a held pairing, or for another pairing, are ignored.
        if (_pairingId is null || result.PairingId != _pairingId)
        {
            return;
        }

        // Only once, and never over a session that is running.
        if (Step is GuestStep.Session or GuestStep.Ended or GuestStep.Failed)
        {
            return;
        }

        _onClose = null;
        // Success together with a guest session opens the session view.
        if (result is { Ok: true, GuestSession: { } session })
        {
            ShowSession(session);
            return;
        }

        if (result.Ok)
        {
            // A pairing that succeeded without a session was not a guest one.
            ShowFailed(Strings.Get("guest.wrongPurpose"));
            return;
        }

        // code_expired becomes the expired view only while the code is on screen; elsewhere it
        // goes through Failed like any other error.
        if (result.Error?.Code == "code_expired" && Step == GuestStep.Code)
        {
            ShowExpired();
            return;
        }

        // A missing error counts as pairing_rejected. Failed runs with intro false, so it ends in
        // ShowFailed with GuestError's rejected text.
        Failed(result.Error ?? new BeamError("pairing_rejected", ""));
    }

    // MARK: Session

    internal void ShowSession(GuestSession session)
    {
        _session = session;
        _peerName = session.Name;
        // Send controls appear only when receive is true and the session is Ready; when receive is
        // false, an explanatory line is shown instead.
        var receive = session.Role == GuestRole.Host;
        var body = DialogKit.Column();
        var named = Strings.Format("guest.session.title", session.Name);
        body.Children.Add(DialogKit.Heading(named));
        var badge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(7, 1, 7, 1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Palette.Brush(badge, Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
        badge.Child = new TextBlock { Text = Strings.Get("guest.badge"), FontSize = 12 };
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
        {
            badge,
            DialogKit.Quiet(Strings.Get("guest.session.note")),
        } });
        // The fingerprint line appears only when the session carries a fingerprint.
        if (session.Fingerprint.Length > 0)
        {
            body.Children.Add(DialogKit.Quiet(Strings.Get("request.fingerprint") + ": " + DialogKit.ShortFingerprint(session.Fingerprint), 6));
        }

        // The state line is kept in a field so OnTransfer can update its text in place.
        _sessionState = DialogKit.Line(StateText(session), 14);
        _sessionState.FontWeight = FontWeight.SemiBold;
        AutomationProperties.SetAutomationId(_sessionState, "sessionState");
        // The accessible name is set once from the first text; later text changes in OnTransfer
        // leave it as it was.
        AutomationProperties.SetName(_sessionState, _sessionState.Text);
        body.Children.Add(_sessionState);
        if (receive && session.State == GuestState.Ready)
        {
            var files = Ui.Button(Strings.Get("send.chooseFiles"), () => SendFiles(false), Icons.DocumentAdd);
            var folder = Ui.Button(Strings.Get("send.chooseFolder"), () => SendFiles(true), Icons.FolderAdd);
            var choose = Ui.Buttons(files, folder);
            choose.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(choose);
            var field = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 56,
                MaxHeight = 140,
                Margin = new Thickness(0, 12, 0, 0),
            };
            field.PlaceholderText = Strings.Get("text.field.placeholder");
            AutomationProperties.SetName(field, Strings.Get("text.field.name"));
            AutomationProperties.SetAutomationId(field, "guestText");
            var sendText = Ui.Button(Strings.Get("text.send"), () => SendText(field.Text ?? ""));
            AutomationProperties.SetAutomationId(sendText, "guestSendText");
            sendText.IsEnabled = false;
            sendText.Margin = new Thickness(0, 8, 0, 0);
            sendText.HorizontalAlignment = HorizontalAlignment.Left;
            field.PropertyChanged += (_, e) =>
            {
                if (e.Property == TextBox.TextProperty)
                {
                    // Send is enabled only while the field holds non-whitespace text.
                    sendText.IsEnabled = !string.IsNullOrWhiteSpace(field.Text);
                }
            };
            body.Children.Add(field);
            body.Children.Add(sendText);
        }
        else if (!receive)
        {
            body.Children.Add(DialogKit.Quiet(Strings.Get("guest.receive.reason"), 8));
        }

        var end = DialogKit.Plain(Strings.Get("guest.end"), () => _ = End());
        AutomationProperties.SetAutomationId(end, "endSession");
        Title = named;
        // An interrupted session adds Continue, which asks the service through Ask.RunAsync to
        // resume by session id.
        if (session.State == GuestState.Interrupted)
        {
            var resume = DialogKit.Accent(Strings.Get("guest.continue"), () => _ = Ask.RunAsync(this, () => Service.ResumeGuestSessionAsync(session.SessionId), session.Name));
            AutomationProperties.SetAutomationId(resume, "continueSession");
            Show(GuestStep.Session, body, null, end, resume);
        }
        else
        {
            Show(GuestStep.Session, body, null, end);
        }

        var sessionId = session.SessionId;
        // Once a session is shown, closing the window ends it at the far end.
        _onClose = () => Service.EndGuestSessionAsync(sessionId);
    }

    /// <summary>
    /// The Transferring state and any unlisted state fall to the last transfer of this session, or
    /// to a generic transferring text when there is none. An Interrupted state with no ResumeUntil
    /// formats an empty time.
    /// </summary>
    internal string StateText(GuestSession session) => session.State switch
    {
        GuestState.Connecting => Strings.Get("guest.state.connecting"),
        GuestState.Ready => session.Role == GuestRole.Host
            ? Strings.Get("guest.state.ready")
            : Strings.Format("guest.state.readyGuest", session.Name),
        GuestState.Interrupted => Strings.Format("guest.state.interrupted",
            session.ResumeUntil is { } until ? BeamTime.FromUnix(until).ToLocalTime().ToString("t") : ""),
        _ => Service.Transfers.LastOrDefault(t => t.GuestSessionId == session.SessionId)
            is { } transfer ? TransfersViewModel.StateText(transfer) : Strings.Get("state.transferring"),
    };

    // MARK: Exchange

    internal void OnTransfer(TransferInfo transfer)
    {
        // Transfers are ignored unless the session view for the same session id is showing and its
        // state line exists.
        if (Step != GuestStep.Session || _session is not { } session || transfer.GuestSessionId != session.SessionId || _sessionState is null)
        {
            return;
        }

        // Example: with the session Ready and a transfer that is not final, the transfer's own
        // text is shown; once it is final, the session's state text returns.
        _sessionState.Text = session.State == GuestState.Transferring || !transfer.IsFinal
            ? TransfersViewModel.StateText(transfer)
            : StateText(session);
    }

    private async Task SendFiles(bool folder)
    {
        if (_session is not { } session)
        {
            return;
        }

        IReadOnlyList<string>? paths;
        try
        {
            paths = await FilePicker.ChooseAsync(this, folder);
        }
        catch (System.Exception e) when (e is not System.OutOfMemoryException)
        {
            App.Log(e);
            return;
        }

        // A cancelled pick, given as null or an empty list, sends nothing.
        if (paths is { Count: > 0 })
        {
            await Ask.RunAsync(this, () => Service.GuestSendFilesAsync(session.SessionId, paths, true), session.Name);
        }
    }

    private async Task SendText(string text)
    {
        if (_session is not { } session || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var item = SendItem.Of(text, false);
        // The limit is 262144 bytes (256 × 1024), measured on the item's text after SendItem.Of;
        // longer text gets a warning and is not sent.
        if (TextRules.Bytes(item.Text) > 262144)
        {
            await Ask.TellAsync(this, Strings.Get("text.tooLong"), MessageBoxImage.Warning);
            return;
        }

        try
        {
            await Service.GuestSendTextAsync(session.SessionId, item.Text, item.Hint, false, true);
        }
        catch (BeamException sendError)
        {
            // A failed send is reported in a message box naming the peer, instead of moving to the
            // failed step.
            await Ask.TellAsync(this, TextFeature.SendError(sendError.Error, session.Name), MessageBoxImage.Warning);
        }
    }

    private async Task End()
    {
        if (_session is not { } session)
        {
            return;
        }

        // _onClose is cleared first, so a close during the call does not end the session a second
        // time.
        _onClose = null;
        try
        {
            await Service.EndGuestSessionAsync(session.SessionId);
        }
        catch (BeamException)
        {
        }

        // A BeamException above is ignored, so the ended view follows either way, unless the
        // window closed or another step took over.
        if (!IsClosed && Step == GuestStep.Session)
        {
            // "ended_here" matches no case in EndText, so it gets the plain ended sentence.
            ShowEnded(new GuestEnd { SessionId = session.SessionId, Reason = "ended_here" });
        }
    }

    internal void OnEnded(GuestEnd end)
    {
        // An end event for any other session, or arriving with no session held, is ignored.
        if (_session?.SessionId != end.SessionId)
        {
            return;
        }

        ShowEnded(end);
    }

    private void ShowEnded(GuestEnd end)
    {
        _onClose = null;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Strings.Get("guest.title")));
        var text = DialogKit.Line(EndText(end.Reason));
        AutomationProperties.SetAutomationId(text, "endedText");
        body.Children.Add(text);
        Title = Strings.Get("guest.title");
        Show(GuestStep.Ended, body, null, DoneButton());
    }

    /// One reason, one sentence; an unrecognised reason gets the plain sentence rather than
    /// its own label.
    public static string EndText(string reason) => reason switch
    {
        "ended_by_peer" => Strings.Get("guest.ended.byPeer"),
        "idle" or "expired" => Strings.Get("guest.ended.idle"),
        "resume_window_over" => Strings.Get("guest.ended.resumeOver"),
        "no_direct_path" => Strings.Get("guest.noDirect"),
        _ => Strings.Get("guest.ended"),
    };

    internal string GuestError(BeamError error)
    {
        // The same words the host sees, where they fit a guest; the rest are the guest's own.
        string text;
        switch (error.Code)
        {
            case "pairing_service_off":
            case "pairing_service_unavailable":
            case "not_supported":
                text = Strings.Get("guest.service.off");
                break;
            case "invalid_code":
            case "code_unavailable":
            case "invalid_request":
            case "wrong_code":
            case "pairing_closed":
            {
                // A code, a field, or an invitation, all one failed join: the one sentence
                // fits all three.
                text = Strings.Get("guest.join.invalid");
                break;
            }
            case "code_expired":
            case "expired":
                text = Strings.Get("guest.invitation.expired");
                break;
            case "pairing_rejected":
                text = Strings.Get("guest.rejected");
                break;
            case "unreachable":
                text = Strings.Get("guest.noDirect");
                break;
            case "cancelled_by_peer":
                // Falls back to the plain cancelled text when the peer name is empty.
                text = _peerName.Length > 0 ? Strings.Format("error.pairing.cancelled", _peerName) : Strings.Get("state.cancelled");
                break;
            case "cancelled":
                text = Strings.Get("state.cancelled");
                break;
            case "rate_limited":
                text = ErrorText.TooManyAttempts();
                break;
            default:
                text = ErrorText.For(error, _peerName);
                break;
        }

        return text;
    }

    private void Failed(BeamError error, bool intro = false)
    {
        // Service-off codes go back to the intro only when intro is set; otherwise GuestError
        // gives the same service-off text on the failed step.
        if (intro && error.Code is "pairing_service_off" or "pairing_service_unavailable" or "not_supported")
        {
            ShowIntro(Strings.Get("guest.service.off"));
            return;
        }

        ShowFailed(GuestError(error));
    }

    internal void ShowFailed(string text)
    {
        // The failed step withdraws nothing on close, because whatever failed is already over.
        _onClose = null;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Strings.Get("guest.title")));
        var line = DialogKit.Line(text);
        AutomationProperties.SetAutomationId(line, "failedText");
        body.Children.Add(line);
        Title = Strings.Get("guest.title");
        Show(GuestStep.Failed, body, null, DoneButton());
    }

    /// Closes without running what the current step would withdraw on close.
    internal void CloseQuietly()
    {
        _onClose = null;
        Close();
    }
}
