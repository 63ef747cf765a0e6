/*
 * Builds a window that previews one send item, either an image or text, above a checkbox list of
 * trusted devices, and sends it to the checked ones. Open closes any preview already showing on
 * this thread, builds the new one, and records it in the thread-static Current, which the Closed
 * handler clears. The constructor first decides locally whether text fits, then starts
 * CheckWithCore, whose answer from the service can overturn that result and report removed
 * characters. Update enables Send only while the item fits and at least one box is checked, and
 * Send checks both conditions again before it sends.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;

namespace BrivaTia.Text;

/// <summary>
/// The exact thing the recipient will receive, with the device picker under it.
/// A single clicked item, so unlike
/// the box it sends as it is written and anything removed stays on screen.
/// </summary>
public sealed class TextSendPreview : Window {
    /// <summary>
    /// Because the field is ThreadStatic, each thread keeps its own current preview, and Open only
    /// closes a preview that was opened on the same thread.
    /// </summary>
    [ThreadStatic] private static TextSendPreview? t_current;
    internal static TextSendPreview? Current { get => t_current; private set => t_current = value; }
    private readonly BeamModel _model;
    internal SendItem Item => _item;
    private readonly SendItem _item;
    private readonly Action? _sent;
    internal IReadOnlyList<(System.Windows.Controls.CheckBox Box, TrustedDevice Device)> Choices => _choices;
    private readonly List<(CheckBox Box, TrustedDevice Device)> _choices = [];
    internal Button SendButton => _send;
    private readonly Button _send;
    private bool _fits;
    internal TextBox? Shown { get; }
    internal Image? Picture { get; }
    private readonly TextBlock _tooLong;
    private readonly TextBlock _removed;

    /// <summary>
    /// One preview at a time. `deviceId` preselects the device that earned this
    /// (the last one or the only one) and is left unchecked when its identity changed,
    /// so nothing is sent by accident.
    /// </summary>
    internal static TextSendPreview Open(BeamModel model, SendItem item, string? deviceId, Window? owner,
        Action? sent = null) {
        // Closing the earlier preview first means that going through Open leaves at most one
        // preview per thread.
        Current?.CloseSafely();
        TextSendPreview preview = new(model, item, deviceId, sent);
        Window? parent = WindowClosing.Owner(owner);
        // When there is no parent, the CenterScreen placement set in the constructor stays in
        // effect.
        if (parent is not null) {
            preview.Owner = parent;
            preview.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        Current = preview;
        preview.Present();
        return preview;
    }

    private TextSendPreview(BeamModel model, SendItem item, string? deviceId, Action? sent) {
        _model = model;
        _item = item;
        _sent = sent;
        SetResourceReference(StyleProperty, typeof(Window));
        string title = T.Get(item.IsImage ? "text.preview.image.title"
            : item.Kind == TextKind.Link ? "text.preview.link.title" : "text.preview.title");
        Title = title;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The reference check matters when an older preview closes late: it clears Current only if
        // Current still points at that preview, so the newer one is not forgotten.
        Closed += (_, _) => { if (ReferenceEquals(Current, this)) Current = null; };

        StackPanel panel = new() { Margin = new Thickness(24, 22, 24, 22) };
        panel.Children.Add(new TextBlock {
            Text = title, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10)
        });

        // Images are never measured here, so they count as fitting. Only text goes through
        // TextContent.Fits.
        _fits = true;
        // A non-null Png selects the image branch. Any other item is shown as text.
        switch (item.Png) {
        case { } png:
            (int width, int height) = Png.Size(png);
            Picture = AutomationIds.Id(new Image {
                Source = Png.Decode(png, 864), MaxHeight = 220, Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left
            }, "Text.Preview.Picture");
            AutomationProperties.SetName(Picture, title);
            panel.Children.Add(Picture);
            panel.Children.Add(Secondary(T.Format("text.preview.image",
                width, height, Words.Size(png.Length)), 12, 6));
            break;
        default:
            // An item with no text is shown as an empty box, and its character count is built from
            // the empty string.
            string text = item.Text ?? "";
            _fits = TextContent.Fits(text);
            Shown = AutomationIds.Id(new TextBox {
                Text = text, IsReadOnly = true, IsReadOnlyCaretVisible = false, TextWrapping = TextWrapping.Wrap,
                MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, AcceptsReturn = true
            }, "Text.Preview.Text");
            AutomationProperties.SetName(Shown, title);
            panel.Children.Add(Shown);
            panel.Children.Add(Secondary(item.Kind == TextKind.Link
                ? T.Get("text.preview.link")
                : T.Count("text.preview.characters", TextContent.Characters(text)), 12, 6));
            // The removed-characters line and the too-long warning exist only in the text branch.
            // Both start in the state that the local check allows, and CheckWithCore may change
            // them later.
            _removed = AutomationIds.Id(Secondary("", 12, 4), "Text.Preview.Removed");
            _removed.Visibility = Visibility.Collapsed;
            panel.Children.Add(_removed);
            _tooLong = AutomationIds.Id(new TextBlock {
                Text = T.Get("text.tooLong"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
            }, "Text.Preview.TooLong");
            _tooLong.SetResourceReference(Control.ForegroundProperty, "SystemFillColorCriticalBrush");
            _tooLong.Visibility = _fits ? Visibility.Collapsed : Visibility.Visible;
            panel.Children.Add(_tooLong);
            break;
        }

        panel.Children.Add(new TextBlock {
            Text = T.Get("text.preview.to"), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4)
        });
        // With no devices there are no checkboxes at all, so Update keeps Send disabled.
        if (model.Devices.Count == 0) panel.Children.Add(Secondary(T.Get("text.preview.noDevices")));
        foreach (TrustedDevice device in model.Devices) {
            Reach reach = Words.ReachOf(model.Service, device);
            // A device whose identity changed gets a badge in place of its reach text, and its box
            // is disabled.
            bool changed = BeamModel.IdentityChanged(device);
            StackPanel name = new();
            name.Children.Add(new TextBlock { Text = device.DisplayName });
            name.Children.Add(Secondary(changed ? T.Get("device.identityChanged.badge")
                : Words.Text(reach, device.DisplayName), 12, 0));
            CheckBox choice = AutomationIds.Id(new CheckBox {
                Content = name, IsEnabled = !changed, IsChecked = !changed && device.DeviceId == deviceId,
                Margin = new Thickness(0, 3, 0, 3)
            }, "Text.Preview.Device." + device.DeviceId);
            // Each click re-evaluates whether Send can be used.
            choice.Click += (_, _) => Update();
            _choices.Add((choice, device));
            panel.Children.Add(choice);
        }
        panel.Children.Add(Secondary(T.Get("text.preview.note"), 12, 10));

        Button cancel = new() { Content = T.Get("common.cancel"), MinWidth = 96, IsCancel = true };
        _send = AutomationIds.Id(new Button {
            Content = T.Get("sendTo.send"), MinWidth = 96, IsDefault = true, Margin = new Thickness(8, 0, 0, 0)
        }, "Text.Preview.Send");
        _send.SetResourceReference(StyleProperty, "AccentButtonStyle");
        // The click handler awaits Send, so any failure it does not handle surfaces through the
        // dispatcher.
        _send.Click += async (_, _) => await Send();
        Border bar = new() {
            Padding = new Thickness(24, 16, 24, 16),
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(18, 128, 128, 128)),
            Child = new StackPanel {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { cancel, _send }
            }
        };
        DockPanel root = new();
        // The bar is docked first, so the scrolling panel added last fills the rest of the
        // DockPanel.
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(Ui.Scrolling(panel));
        Content = AutomationIds.Apply(root);
        // This first pass enables Send from the local check alone, before the service answers.
        Update();
        // Checked exposes the service check. Image items without text get an already completed
        // task.
        Checked = item.Text is { } t ? CheckWithCore(t) : Task.CompletedTask;
    }

    private static TextBlock Secondary(string text, double size = 12, double top = 6) {
        TextBlock block = new() {
            Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size,
            Margin = new Thickness(0, top, 0, 0)
        };
        block.SetResourceReference(Control.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    internal Task Checked { get; }

    /// <summary>
    /// Asks the core about removed characters and the exact size. On an older core the call
    /// fails cleanly and the preview keeps what it could work out itself.
    /// </summary>
    private async Task CheckWithCore(string text) {
        try {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below
            // require.
            TextPreview verdict = await _model.Service.PreviewTextAsync(text).ConfigureAwait(true);
            // The service verdict replaces the local result in either direction, so text the local
            // check rejected can become sendable.
            _fits = !verdict.TooLarge;
            _tooLong.Visibility = _fits ? Visibility.Collapsed : Visibility.Visible;
            // The removed-characters line is shown only for a positive count, and nothing here
            // hides it again.
            if (verdict.RemovedControlCharacters > 0) {
                _removed.Text = T.Count("text.removedCharacters", verdict.RemovedControlCharacters);
                _removed.Visibility = Visibility.Visible;
            }
            Update();
        } catch (BeamException) { }
    }

    /// <summary>
    /// Example: if the item fits and one box is checked, Send is enabled. Unchecking that box or a
    /// too-large verdict disables it.
    /// </summary>
    private void Update() => _send.IsEnabled = _fits && _choices.Any(c => c.Box.IsChecked == true);

    /// <summary>Sends to the checked devices and closes the preview once it went out.</summary>
    internal async Task<bool> Send() {
        // Filtering on IsEnabled as well as IsChecked means a device with a changed identity is
        // never a target.
        List<string> targets = _choices.Where(c => c.Box.IsChecked == true && c.Box.IsEnabled)
            .Select(c => c.Device.DeviceId).ToList();
        // Returning early leaves the button as it was.
        if (targets.Count == 0 || !_fits) return false;
        // The button is disabled while the send is in flight, so a second click cannot start
        // another send.
        _send.IsEnabled = false;
        bool sent = await TextFeature.SendAsync(_model, targets, _item, this);
        if (sent) {
            _sent?.Invoke();
            this.CloseSafely();
        } else Update();
        return sent;
    }
}
