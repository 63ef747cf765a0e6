/*
 * Shows a dialog that previews a picture or text, lists the trusted devices as check boxes and
 * sends to the ones that are checked. Open closes any Current preview before presenting a new one,
 * so at most one opened through Open is showing at a time. For text, the constructor starts
 * CheckAsync, which asks the service whether the text fits and for its final character count. Send
 * waits on that check through Checked. Update derives the error line and the Send button's state
 * from _checked, _fits, _done and the selection. It runs after the check and on every box change.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using BrivaTia.Platform;
using BrivaTia.ViewModels;
using BrivaTia.Views;
using MessageBoxImage = BrivaTia.Foundation.MessageBoxImage;

namespace BrivaTia.Text;

/// <summary>
/// Shows exactly what will go: the text at counts that already account for what
/// gets dropped, the target choices, and a greyed Send when there is no target
/// or the text is too long. The text is already in hand, so nothing is read
/// again when this opens.
/// </summary>
public sealed class TextSendPreview : Window
{
    /// <summary>
    /// Cleared by the Closed handler only while it still points at that same window.
    /// </summary>
    public static TextSendPreview? Current { get; private set; }

    readonly MainViewModel _model;
    readonly SendItem _item;
    readonly Action? _sent;
    readonly List<(CheckBox Box, DeviceItem Device)> _choices = [];
    readonly Button _send;
    readonly TextBlock _count, _removed, _tooLong;
    /// <summary>
    /// _fits: within the size limit; _checked: size check finished; _done: a send succeeded, which
    /// blocks another send and skips Discard on close.
    /// </summary>
    bool _fits, _checked, _done;

    public SendItem Item => _item;
    public IReadOnlyList<(CheckBox Box, DeviceItem Device)> Choices => _choices;
    public Button SendButton => _send;
    public Image? Picture { get; }
    /// <summary>The displayed text — null for a picture, which has no text.</summary>
    public TextBox? Shown { get; }

    /// <summary>Finished once the size check is, before the target choice is read.</summary>
    public Task Checked { get; }
    public bool Fits => _fits;

    /// <summary>The source is already in hand, so nothing is asked twice.</summary>
    public static TextSendPreview Open(MainViewModel model, SendItem item, string? deviceId, Window? owner, Action? sent = null)
    {
        // Closing the previous preview runs its Closed handler, which discards that preview's item
        // if it was never sent.
        Current?.Close();
        var preview = new TextSendPreview(model, item, deviceId, sent);
        Current = preview;
        DialogKit.Present(preview, owner ?? MainWindow.Shared);
        return preview;
    }

    TextSendPreview(MainViewModel model, SendItem item, string? deviceId, Action? sent)
    {
        _model = model; _item = item; _sent = sent;
        var title = Strings.Get(item.IsPicture ? "text.preview.image.title" : item.Hint == TextKind.Link ? "text.preview.link.title" : "text.preview.title");
        DialogKit.Prepare(this, title, 480.0);
        Closed += (_, _) =>
        {
            // A newer preview may already be Current, and it must not be cleared.
            if (Current == this) Current = null;
            if (!_done) _item.Discard?.Invoke();    // an unsent copy does not linger
        };

        var stack = DialogKit.Column();
        stack.Children.Add(DialogKit.Heading(title));

        _count = DialogKit.Quiet("", 6); _removed = DialogKit.Quiet("", 4); _removed.IsVisible = false;
        _tooLong = DialogKit.ErrorLine(); _tooLong.Text = Strings.Get("text.tooLong");
        AutomationProperties.SetAutomationId(_tooLong, "tooLong");

        if (item.IsPicture)
        {
            Picture = new Image { MaxHeight = 220.0, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
            // A decode failure leaves the image empty, and the dialog still opens.
            try { Picture.Source = Thumbnails.DecodeLimited(item.ImagePath, 432); } catch { }
            AutomationProperties.SetName(Picture, title);
            stack.Children.Add(Picture);
            _count.Text = Strings.Format("text.preview.image", item.Width, item.Height, Formats.Size(item.Bytes));
            // Pictures skip the size check and count as fitting and checked at once.
            _fits = true; _checked = true;
        }
        else
        {
            Shown = new TextBox { Text = item.Text, IsReadOnly = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, AcceptsReturn = true, MaxHeight = 220.0, FontSize = 13 };
            ScrollViewer.SetVerticalScrollBarVisibility(Shown, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
            AutomationProperties.SetName(Shown, title);
            stack.Children.Add(Shown);
            // This local count is shown at first; CheckAsync may replace it with the service's
            // count.
            _count.Text = item.Hint == TextKind.Link ? Strings.Get("text.preview.link") : Strings.Count("text.preview.characters", TextRules.Characters(item.Text ?? ""));
        }
        stack.Children.Add(_count);
        stack.Children.Add(_removed);
        stack.Children.Add(_tooLong);

        stack.Children.Add(new TextBlock { Text = Strings.Get("text.preview.to"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 16, 0, 4) });
        if (model.Devices.Trusted.Count == 0)
            stack.Children.Add(DialogKit.Quiet(Strings.Get("text.preview.noDevices"), 0));
        foreach (var device in model.Devices.Trusted)
        {
            // Devices whose identity changed are listed but disabled and unchecked, so they can
            // never be chosen.
            var moved = device.IdentityChanged;
            var row = new StackPanel();
            row.Children.Add(new TextBlock { Text = device.Name, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });
            row.Children.Add(Ui.Secondary(moved ? Strings.Get("device.identityChanged.badge") : device.ReachText));
            // Only the device matching deviceId starts checked; a null deviceId leaves every box
            // unchecked.
            var box = new CheckBox { Content = row, IsEnabled = !moved, IsChecked = !moved && device.Id == deviceId, Margin = new Thickness(0, 2, 0, 2) };
            AutomationProperties.SetName(box, device.Name + ", " + (moved ? Strings.Get("device.identityChanged.badge") : device.ReachText));
            box.IsCheckedChanged += (_, _) => Update();
            _choices.Add((box, device));
            stack.Children.Add(box);
        }
        stack.Children.Add(DialogKit.Quiet(Strings.Get("text.preview.note"), 10));

        var cancel = DialogKit.Plain(Strings.Get("common.cancel"), Close); cancel.IsCancel = true;
        _send = DialogKit.Accent(Strings.Get("sendTo.send"), () => Send()); _send.IsDefault = true;
        var footer = DialogKit.Footer(out var footerPanel);
        DialogKit.FillFooter(footerPanel, null, cancel, _send);
        Content = DialogKit.Layout(stack, footer);

        // For text, _checked is still false here, so Send stays disabled until CheckAsync
        // finishes.
        Update();
        Checked = item.IsPicture ? Task.CompletedTask : CheckAsync(item.Text ?? "");
    }

    async Task CheckAsync(string text)
    {
        try
        {
            var preview = await _model.Service.PreviewTextAsync(text);
            // Fits only if the service does not flag the text as too large and its byte size is
            // within the service's limit.
            _fits = !preview.TooLarge && preview.Bytes <= preview.LimitBytes;
            // A link keeps its link label, and a reported count of zero keeps the local count.
            if (_item.Hint != TextKind.Link && preview.Characters > 0)
                _count.Text = Strings.Count("text.preview.characters", preview.Characters);
            if (preview.RemovedControlCharacters > 0)
            {
                _removed.Text = Strings.Count("text.removedCharacters", preview.RemovedControlCharacters);
                _removed.IsVisible = true;
            }
        }
        catch (BeamException) { _fits = TextRules.Bytes(text) <= 262144; }
        // Set on both paths so a failed preview call does not leave Send disabled for good.
        _checked = true; Update();
    }

    void Update()
    {
        _tooLong.IsVisible = _checked && !_fits;
        // A box that is checked but disabled does not count toward enabling Send.
        _send.IsEnabled = _checked && _fits && !_done && _choices.Any(c => c.Box.IsChecked == true && c.Box.IsEnabled);
    }

    public async Task<bool> Send()
    {
        // Lets a Send that starts before the check finishes decide on the final _fits.
        await Checked;
        var chosen = _choices.Where(c => c.Box.IsChecked == true && c.Box.IsEnabled).Select(c => c.Device).ToList();
        // Repeats Update's rules because Send is public and can run even when the button is
        // disabled.
        if (chosen.Count == 0 || !_fits || _done) return false;
        // Blocks a second click while the service call is awaited.
        _send.IsEnabled = false;
        var service = _model.Service;
        try
        {
            if (_item.ImagePath is { } path)
            {
                await service.SendClipboardFilesAsync(chosen.Select(d => d.Id).ToList(), [path]);
                // The item is discarded right after a successful picture send. Because _done is
                // set next, the Closed handler does not discard it again.
                _item.Discard?.Invoke();
            }
            else
            {
                await service.SendTextAsync(chosen.Select(d => d.Id).ToList(), _item.Text!, _item.Hint, _item.FromClipboard);
            }
        }
        catch (BeamException e)
        {
            // A "too_large" code from the service overrides the earlier check, which shows the
            // too-long line and keeps Send disabled.
            if (e.Code == "too_large") { _fits = false; Update(); }
            // The error names the device only when exactly one was chosen.
            await Ask.TellAsync(this,
                TextFeature.SendError(e.Error, chosen.Count == 1 ? chosen[0].Name : null),
                MessageBoxImage.Warning);
            // Re-enables Send so the user can retry, unless the text was just found too large.
            Update(); return false;
        }
        // Set before Close so the Closed handler skips Discard and the button stays disabled.
        _done = true;
        _sent?.Invoke(); Close(); return true;
    }
}
