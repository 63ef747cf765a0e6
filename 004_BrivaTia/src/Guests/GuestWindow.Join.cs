/*
 * Builds the guest's entry point: a field for a code or invitation text, plus buttons for nearby
 * devices that are not yet trusted, followed by the join and a waiting view. Continue sorts the
 * typed text by prefix: one prefix joins by invitation, another is refused as the wrong purpose,
 * and anything else joins by code after ServiceReady. Join reports failures in the join step's
 * error line, and on success Started picks the step from what the service already knows about the
 * pairing. ShowWaiting and OnUpdate keep the waiting status current for the held pairing id.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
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
    // MARK: Join

    internal void ShowJoin(string? problem = null)
    {
        // This is the same reset as the intro, so closing from the join step withdraws nothing.
        _onClose = null;
        _pairingId = null;
        _session = null;
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(Strings.Get("guest.join.title")));
        body.Children.Add(DialogKit.Line(Strings.Get("guest.join.text")));
        var field = new TextBox
        {
            FontFamily = Ui.Monospace,
            FontSize = 14,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 40,
            MaxHeight = 120,
        };
        AutomationProperties.SetName(field, Strings.Get("guest.join.title"));
        AutomationProperties.SetAutomationId(field, "joinField");
        var paste = DialogKit.Plain(Strings.Get("common.paste"), () => _ = PasteInto(field));
        paste.Margin = new Thickness(8, 0, 0, 0);
        paste.VerticalAlignment = VerticalAlignment.Top;
        var inputRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(paste, Dock.Right);
        inputRow.Children.Add(paste);
        inputRow.Children.Add(field);
        body.Children.Add(inputRow);
        var error = DialogKit.ErrorLine();
        AutomationProperties.SetAutomationId(error, "joinError");
        // A problem passed in, for example from ServiceReady, is visible as soon as the step
        // appears.
        if (problem is not null)
        {
            error.Text = problem;
            error.IsVisible = true;
        }

        body.Children.Add(error);

        // The heading depends on the whole Nearby count, while buttons are made only for devices
        // without a TrustedDeviceId.
        if (Service.Nearby.Count > 0)
        {
            body.Children.Add(new TextBlock { Text = Strings.Get("devices.nearby"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 16, 0, 4) });
            var nearbyRow = new WrapPanel();
            foreach (var nearby in Service.Nearby.Where(n => n.TrustedDeviceId is null))
            {
                // The device name is passed as the peer, so a join error can name it; code and
                // invitation joins pass an empty name.
                var choice = DialogKit.Plain(nearby.Name, () => _ = Join(GuestJoin.ByNearby(nearby.ShortId), nearby.Name, error));
                choice.Margin = new Thickness(0, 0, 8, 8);
                // The name alone says nothing about what the button starts.
                AutomationProperties.SetName(choice, Strings.Get("guest.join").TrimEnd('…', '.') + ", " + nearby.Name);
                nearbyRow.Children.Add(choice);
            }

            body.Children.Add(nearbyRow);
        }

        // The real action is attached through Click below; the button stays disabled until the
        // field holds non-whitespace text.
        var go = DialogKit.Accent(Strings.Get("enter.continue"), () => { });
        go.IsDefault = true;
        go.IsEnabled = false;
        AutomationProperties.SetAutomationId(go, "joinContinue");
        field.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty)
            {
                return;
            }

            go.IsEnabled = !string.IsNullOrWhiteSpace(field.Text);
            // Any edit hides an earlier error, so it no longer sits under changed text.
            error.IsVisible = false;
        };
        // The text is trimmed before Continue sees it, so surrounding spaces or line breaks never
        // reach the prefix checks.
        go.Click += (_, _) => _ = Continue((field.Text ?? "").Trim(), error);
        Title = Strings.Get("guest.join.title");
        Show(GuestStep.Join, body, null, CancelButton(), go);
        field.Focus();
    }

    private async Task Continue(string text, TextBlock error)
    {
        if (text.Length == 0)
        {
            return;
        }

        // The prefixes are checked first, because they need no look at the pairing service.
        if (text.StartsWith("beamguest1", System.StringComparison.OrdinalIgnoreCase))
        {
            // The invitation route goes straight to Join and never passes through ServiceReady.
            await Join(GuestJoin.ByInvitation(text), "", error);
            return;
        }

        // This prefix is refused locally with the wrong-purpose message, without contacting the
        // service.
        if (text.StartsWith("beam1", System.StringComparison.OrdinalIgnoreCase))
        {
            error.Text = Strings.Get("guest.wrongPurpose");
            error.IsVisible = true;
            return;
        }

        // The retry carries the same text and error line, so the join resumes with what was typed
        // once consent is given.
        if (await ServiceReady(() => Continue(text, error), join: true) == false)
        {
            return;
        }

        await Join(GuestJoin.ByCode(text), "", error);
    }

    private async Task Join(GuestJoin way, string peer, TextBlock error)
    {
        _peerName = peer;
        string id;
        try
        {
            id = await Service.JoinGuestAsync(way);
        }
        catch (BeamException e)
        {
            if (IsClosed)
            {
                return;
            }

            // The code field is kept while it is still shown, so a typo can be edited.
            if (Step != GuestStep.Join)
            {
                ShowJoin();
            }

            // ShowJoin builds a fresh error line, which can leave the passed-in one detached, so
            // the line is looked up by its automation id in the body now shown.
            if (Body is { } shown && LogicalLookup.GetLogicalDescendant<TextBlock>(shown, "joinError") is { } line)
            {
                error = line;
            }

            error.Text = GuestError(e.Error);
            error.IsVisible = true;
            return;
        }

        // JoinGuestAsync returned the pairing id, which Started now follows.
        Started(id);
    }

    private async Task PasteInto(TextBox field)
    {
        if (Clipboard is not { } clipboard)
        {
            return;
        }

        try
        {
            // Setting Text fires the field's change handler, which enables Continue and hides any
            // shown error.
            if (await clipboard.TryGetTextAsync() is { } text)
            {
                field.Text = text.Trim();
            }
        }
        catch (System.Exception)
        {
            // Reading the clipboard may fail; the field is then left as it was.
        }
    }

    private void Started(string id)
    {
        if (IsClosed)
        {
            // Fire-and-forget: cancel without caring about the answer.
            _ = Quietly(() => Service.CancelPairingAsync(id));
            return;
        }

        // Order of checks: a result first, then a verification unless a comparison is already
        // shown, then waiting unless a later step already exists. The service may move ahead while
        // JoinGuestAsync is awaited, and this order keeps such a step from being overwritten.
        _pairingId = id;
        var current = Service.GetPairing(id);
        if (current?.Result is { } result)
        {
            ShowResult(result);
        }
        else if (current?.Verification is { } verify && Step is not (GuestStep.Compare or GuestStep.Confirmed))
        {
            ShowCompare(verify);
        }
        else if (Step is not (GuestStep.Compare or GuestStep.Confirmed or GuestStep.Failed or GuestStep.Session or GuestStep.Ended or GuestStep.Expired))
        {
            // The status reads "verifying identity" only in that state; every other state shows
            // "awaiting approval".
            ShowWaiting(current?.State == PairingState.VerifyingDeviceIdentity ? Strings.Get("state.verifyingIdentity") : Strings.Get("state.awaitingApproval"), host: false);
        }
    }

    private void ShowWaiting(string status, bool host)
    {
        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(host ? Strings.Get("guest.title") : Strings.Get("guest.join.title")));
        // The bar animates only when reduced motion is off; otherwise it stays still.
        var bar = new ProgressBar
        {
            IsIndeterminate = !ReducedMotion.IsOn,
            Height = 3,
            MinHeight = 3,
            Margin = new Thickness(0, 8, 0, 8),
        };
        Palette.Brush(bar, TemplatedControl.ForegroundProperty, "BeamFillBrush");
        body.Children.Add(bar);
        var line = DialogKit.Quiet(status);
        AutomationProperties.SetName(line, status);
        body.Children.Add(line);
        // The id is captured when the step is shown; when it is null, closing completes at once
        // without a call.
        var id = _pairingId;
        Title = Strings.Get("guest.title");
        Show(GuestStep.Waiting, body, null, CancelButton());
        _onClose = () => id is null ? Task.CompletedTask : Service.CancelPairingAsync(id);
    }

    internal void OnUpdate(PairingUpdate update)
    {
        // Updates for another pairing, or arriving after the window left Waiting, are ignored.
        if (update.PairingId != _pairingId || Step != GuestStep.Waiting)
        {
            return;
        }

        // Only the identity-verification state changes the text, and always with the guest
        // heading.
        if (update.State == PairingState.VerifyingDeviceIdentity)
        {
            ShowWaiting(Strings.Get("state.verifyingIdentity"), host: false);
        }
    }
}
