/*
 * Shows one received text message in a standalone window where it can be read, selected, copied,
 * saved and, for a web link, opened. A static list tracks every open window: the constructor adds
 * itself and the Closed handler removes it, so ShowFor can bring back the window already holding a
 * message instead of opening a second one. The buttons hand their work to TextFeature and report
 * back in place. Copy swaps the button label for 1.5 seconds, and a successful save fills a status
 * line.
 */
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Views;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace BrivaTia.Text;

/// <summary>
/// The received text as its own small window: visible, selectable, copyable and
/// saveable. Independent of the session, so every received text gets the same window.
/// </summary>
public sealed class ReceivedTextWindow : Window
{
    public static IReadOnlyList<ReceivedTextWindow> Open => s_open;
    private static readonly List<ReceivedTextWindow> s_open = [];

    /// <summary>Show the window that already holds the message, or a new one, owned by the main window while it is visible.</summary>
    public static ReceivedTextWindow ShowFor(IBeamService service, TextMessage message)
    {
        // A message with an empty MessageId never matches, so two such messages open two windows.
        var existing = s_open.FirstOrDefault(w => w._message.MessageId == message.MessageId
                                                  && message.MessageId.Length > 0);
        if (existing is not null)
        {
            // A window that is hidden but not closed is still in the list and is shown again.
            if (!existing.IsVisible) existing.Show();
            return existing;
        }

        var window = new ReceivedTextWindow(message);
        var parent = Views.MainWindow.Shared;
        // The new window appears without taking focus from whatever the user is doing.
        window.ShowActivated = false;
        // It is owned by the main window only while that window is visible. Otherwise it has no
        // owner and is centred on the screen.
        if (parent is not null && parent.IsVisible) window.Show(parent);
        else { window.WindowStartupLocation = WindowStartupLocation.CenterScreen; window.Show(); }
        return window;
    }

    internal ReceivedTextWindow(TextMessage message)
    {
        _message = message;
        // A message the peer marked as Link is treated as one only if the text also passes WebLink
        // here. Otherwise it gets the plain title and no open button.
        var isLink = message.Kind == TextKind.Link && TextRules.WebLink(message.Text) is not null;
        var title = Strings.Format(isLink ? "text.received.link.title" : "text.received.title",
                                   message.DeviceName);
        DialogKit.Prepare(this, title, minWidth: 520);

        var column = DialogKit.Column();
        column.Children.Add(DialogKit.Heading(title));
        column.Children.Add(DialogKit.Quiet(
            Strings.Format("text.received.at", message.Received.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture))));
        if (message.Transfer.Origin == TransferOrigin.Clipboard)
            column.Children.Add(DialogKit.Quiet(
                Strings.Format("text.fromClipboard", message.DeviceName), 2));

        Shown = new TextBox
        {
            Text = message.Text,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            MaxHeight = 320,
            Margin = new Thickness(0, 12, 0, 0),
            FontSize = 13,
        };
        // The scroll bar shows up only once the text grows past MaxHeight 320.
        ScrollViewer.SetVerticalScrollBarVisibility(Shown, ScrollBarVisibility.Auto);
        AutomationProperties.SetName(Shown, title);
        // A fixed automation id lets UI automation find the text box.
        AutomationProperties.SetAutomationId(Shown, "receivedText");
        column.Children.Add(Shown);

        column.Children.Add(DialogKit.Quiet(Strings.Get(isLink ? "text.received.linkNote" : "text.received.note"), 8));
        column.Children.Add(DialogKit.Quiet(Strings.Get("text.kept.note"), 4));

        // Hidden until a save succeeds.
        _status = DialogKit.Quiet("", 6);
        _status.IsVisible = false;
        column.Children.Add(_status);

        // The handlers discard the returned task. The results of Copy, OpenLink and Save matter
        // only to direct callers.
        CopyButton = DialogKit.Plain(Strings.Get("common.copy"), () => _ = Copy());
        if (isLink)
            OpenLinkButton = DialogKit.Plain(Strings.Get("text.openLink"), () => _ = OpenLink());
        SaveButton = DialogKit.Plain(Strings.Get("text.save"), () => _ = Save());
        var close = DialogKit.Plain(Strings.Get("common.close"), Close);
        // IsCancel makes Escape close the window.
        close.IsCancel = true;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(CopyButton);
        if (OpenLinkButton is not null) buttons.Children.Add(OpenLinkButton);
        buttons.Children.Add(SaveButton);
        var footer = DialogKit.Footer(out var footerRow); DialogKit.FillFooter(footerRow, buttons, close);

        Content = DialogKit.Layout(column, footer);
        // Because of the Closed handler, closed windows leave the list, so ShowFor never hands one
        // back.
        s_open.Add(this);
        Closed += (_, _) => s_open.Remove(this);
    }

    private readonly TextMessage _message;
    private readonly TextBlock _status;

    /// <summary>The whole text, exactly as received, for the test to compare.</summary>
    public TextMessage Message => _message;
    public TextBox Shown { get; }
    public Button CopyButton { get; }
    public Button? OpenLinkButton { get; }
    public Button SaveButton { get; }

    public string StatusText => _status.Text ?? "";

    /// <summary>
    /// Copy. Proving the clipboard took the text is the only honest feedback, so
    /// the button briefly says so and nothing else claims success.
    /// </summary>
    public async Task<bool> Copy()
    {
        // The label changes only when CopyAsync reports success. A failure leaves the button as it
        // was.
        if (!await TextFeature.CopyAsync(this, _message.Text)) return false;
        CopyButton.Content = Strings.Get("common.copied");
        // One-shot timer: it stops itself on its first tick after restoring the label. Each copy
        // starts its own timer.
        var back = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        back.Tick += (_, _) => { back.Stop(); CopyButton.Content = Strings.Get("common.copy"); };
        back.Start();
        return true;
    }

    public Task<bool> OpenLink() => TextFeature.OpenLinkAsync(this, _message.Text);

    public async Task<string?> Save()
    {
        // Null covers a cancelled dialog, no storage provider and a handled write failure. In all
        // of these the status line stays as it was.
        var name = await TextFeature.SaveAsync(this, _message);
        if (name is not null)
        {
            _status.Text = Strings.Format("text.saved", name);
            _status.IsVisible = true;
        }
        return name;
    }
}
