/*
 * Lets the user pick files or a folder, then shows a flyout listing trusted devices as check boxes
 * and sends the picked paths to the checked ones. Current tracks the one open instance: Open
 * closes any earlier flyout before showing a new one, and the flyout's Closed handler clears
 * Current. Check box changes re-run Update, which enables Send only while at least one box is
 * checked. Send reads the checked devices, closes the flyout, then calls SendToAsync and reports a
 * BeamException in a warning dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BrivaTia.ViewModels;
using BrivaTia.Foundation;

namespace BrivaTia.Views;

/// <summary>
/// Send To flyout: a device list with check boxes, Cancel / Send. Identity-changed peers render uncheckable; the
/// currently selected device starts checked. Send passes the paths straight to SendToAsync over the client.
/// </summary>
public sealed class SendTo
{
    /// <summary>
    /// Set only by Open and cleared by the Closed handler, so it refers to the flyout most recently
    /// opened while that flyout is still open.
    /// </summary>
    public static SendTo? Current { get; private set; }

    private readonly MainViewModel _model;
    private readonly Flyout _flyout = new();
    private readonly List<(CheckBox Box, DeviceItem Device)> _choices = new();
    private readonly IReadOnlyList<string> _paths;
    private readonly Button _sendButton;

    /// <summary>Picks, then opens the flyout.</summary>
    public static async Task ChooseAndOpenAsync(MainViewModel model, Avalonia.Controls.Window window, Control anchor, bool folder)
    {
        IReadOnlyList<string>? paths;
        try { paths = await FilePicker.ChooseAsync(window, folder); }
        catch (System.Exception e) when (e is not System.OutOfMemoryException) { App.Log(e); return; }
        // A null or empty result means the user chose nothing, so no flyout appears.
        if (paths is null || paths.Count == 0) return;
        Open(model, paths, anchor);
    }

    /// <summary>Opens the flyout at the anchor, closing any one already open.</summary>
    public static SendTo Open(MainViewModel model, IReadOnlyList<string> paths, Control anchor)
    {
        // Closing first keeps at most one Send To flyout on screen at a time.
        Current?.Close();
        var send = new SendTo(model, paths);
        Current = send;
        MenuPlacement.ShowDropDown(send._flyout, anchor);
        return send;
    }

    private SendTo(MainViewModel model, IReadOnlyList<string> paths)
    {
        _model = model;
        _paths = paths;
        // The identity check stops a late Closed event from an older flyout clearing a newer
        // instance that has already replaced it in Current.
        _flyout.Closed += (_, _) => { if (Current == this) Current = null; };

        var panel = new StackPanel { Width = 320, Margin = new Thickness(4) };
        panel.Children.Add(new TextBlock { Text = BrivaTia.Client.Resources.Strings.Get("sendTo.title"), FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        // The device list. Identity-changed peers render uncheckable.
        foreach (var device in model.Devices.Trusted)
        {
            var locked = device.IdentityChanged;
            var row = new StackPanel();
            row.Children.Add(new TextBlock { Text = device.Name, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
            row.Children.Add(Ui.Secondary(locked ? BrivaTia.Client.Resources.Strings.Get("device.identityChanged.badge") : device.ReachText, 0));
            // A box starts checked only if it is unlocked, Section is Devices and the device is the
            // selected one. Locked rows can never be checked from the UI.
            var check = new CheckBox { Content = row, IsEnabled = !locked, IsChecked = !locked && model.Section == Section.Devices && model.Devices.SelectedDevice?.Id == device.Id, Margin = new Thickness(0, 2, 0, 2) };
            AutomationProperties.SetName(check, device.Name + ", " + (locked ? BrivaTia.Client.Resources.Strings.Get("device.identityChanged.badge") : device.ReachText));
            // Every toggle recomputes whether Send is enabled.
            check.IsCheckedChanged += (_, _) => Update();
            _choices.Add((check, device));
            panel.Children.Add(check);
        }
        var note = Ui.Secondary(BrivaTia.Client.Resources.Strings.Get("sendTo.note"), 0, 10);
        note.Margin = new Thickness(0, 10, 0, 12);
        panel.Children.Add(note);

        var cancel = DialogKit.Plain(BrivaTia.Client.Resources.Strings.Get("common.cancel"), Close); cancel.MinWidth = 80;
        cancel.IsCancel = true;
        // Send runs without being awaited; its errors are handled inside Send itself.
        _sendButton = DialogKit.Accent(BrivaTia.Client.Resources.Strings.Get("sendTo.send"), () => _ = Send()); _sendButton.MinWidth = 80;
        _sendButton.IsDefault = true;
        _sendButton.IsEnabled = false;
        var buttons = Ui.Buttons(cancel, _sendButton);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(buttons);
        _flyout.Content = panel;
        // Needed once after building the rows: if the selected device's box starts checked, Send
        // becomes enabled immediately.
        Update();
    }

    private void Update()
    {
        // IsChecked is nullable, so only an explicit true counts; with one preselected box this
        // yields true.
        _sendButton.IsEnabled = _choices.Any(c => c.Box.IsChecked == true);
    }

    public IReadOnlyList<(CheckBox Box, DeviceItem Device)> Choices => _choices;
    public IReadOnlyList<string> Paths => _paths;

    public async Task Send()
    {
        // The checked devices are collected before Close hides the flyout, so the selection is
        // kept.
        var chosen = _choices.Where(c => c.Box.IsChecked == true).Select(c => c.Device).ToList();
        Close();
        // Send can also be called directly, so an empty selection is still possible here; it
        // closes the flyout and sends nothing.
        if (chosen.Count == 0) return;
        try
        {
            await _model.Service.SendToAsync([.. chosen.Select(d => d.Id)], _paths, true);
        }
        catch (BrivaTia.Client.BeamException ex)
        {
            // A device name is passed to the error text only when exactly one device was chosen;
            // with several, who stays null.
            var who = chosen.Count == 1 ? chosen[0].Name : null;
            await Foundation.MessageDialog.ShowAsync(MainWindow.Shared!, ViewModels.ErrorText.For(ex.Error, who), "BrivaTia", Foundation.MessageBoxButton.OK, Foundation.MessageBoxImage.Warning);
        }
    }

    public void Close() => _flyout.Hide();
}
