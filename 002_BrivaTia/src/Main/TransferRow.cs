/*
 * Shows one transfer as a WPF row, either as a card or, with the line flag, as a compact line
 * without summary or icon. The constructor builds the layout once and hands the first snapshot to
 * Update, which then runs for every later snapshot. Update rewrites the texts and the progress bar
 * on each call, but rebuilds the icon and the action buttons only when the transfer changes list
 * or state. Each button sends its request to the model's service through Command or BeamModel.Run.
 * A one-second timer refreshes the remaining answer time while a deadline is pending, and
 * _lastFraction keeps the bar from moving back during a transfer.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;
using BrivaTia.Settings;

namespace BrivaTia.Main;

/// <summary>One transfer, with its state and its actions.</summary>
public sealed class TransferRow : Border
{
    private readonly BeamModel _model;
    private readonly MainWindow _window;
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _summary = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _state = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private readonly ProgressBar _bar = new() { Height = 4, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 6, 0, 2) };
    private readonly TextBlock _progress = new() { FontSize = 12 };
    /// <summary>
    /// The value last written to the bar; Update compares the next fraction with it so that a
    /// Paused or Transferring row never shows less progress than before.
    /// </summary>
    private double _lastFraction;
    internal double BarValue => _bar.Value;
    private readonly TextBlock _waiting = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Compact mode, fixed at construction: no card style, summary and icon collapsed, the device
    /// name as title, and Update never refreshes the icon.
    /// </summary>
    private readonly bool _line;
    private readonly Thumbnails.PreviewImage _icon = new(32) { Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top };
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    /// <summary>Counts down the time left to answer.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _answerClock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The latest snapshot; Update compares the incoming one against it before replacing it, and
    /// the timer and menu read it.
    /// </summary>
    internal TransferInfo Transfer { get; private set; }

    internal TransferRow(BeamModel model, MainWindow window, TransferInfo transfer, bool line = false)
    {
        _model = model;
        _window = window;
        _line = line;
        Transfer = transfer;
        // A line drops the card look and the secondary parts, leaving title, state and buttons.
        if (line)
        {
            Padding = new Thickness(0, 8, 0, 8);
            _title.FontWeight = FontWeights.Normal;
            _summary.Visibility = _icon.Visibility = Visibility.Collapsed;
        }
        else
        {
            // A resource reference rather than a copied style, so the row follows the card style
            // if the resources are swapped.
            SetResourceReference(StyleProperty, "Card");
            Padding = new Thickness(16, 12, 16, 12);
            Margin = new Thickness(0, 0, 0, 6);
        }
        _waiting.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        _progress.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        _bar.Foreground = Palette.Amber;
        var text = new StackPanel();
        text.Children.Add(_title);
        text.Children.Add(_summary);
        text.Children.Add(_state);
        text.Children.Add(_waiting);
        text.Children.Add(_bar);
        text.Children.Add(_progress);
        // The icon docks left and the buttons right; the text panel, added last, fills the
        // remaining width.
        var row = new DockPanel();
        DockPanel.SetDock(_icon, System.Windows.Controls.Dock.Left);
        row.Children.Add(_icon);
        DockPanel.SetDock(_buttons, System.Windows.Controls.Dock.Right);
        row.Children.Add(_buttons);
        row.Children.Add(text);
        Child = row;
        // Reads the property rather than a captured snapshot, so each tick uses whatever transfer
        // the last Update stored.
        _answerClock.Tick += (_, _) => _waiting.Text = AnswerLeft(Transfer) ?? "";
        // Stops the timer once the row leaves the tree; Update starts it again if the row is
        // reloaded and updated.
        Unloaded += (_, _) => _answerClock.Stop();
        // Here Transfer and transfer are the same, so moved is false, but the button panel is
        // still empty, which makes Update fill the icon and buttons on this first call.
        Update(transfer);
    }

    /// <summary>The buttons this row offers, left to right, for the automation tests.</summary>
    internal System.Collections.Generic.IEnumerable<Button> Buttons => _buttons.Children.OfType<Button>();

    /// <summary>How much answer time is left, for the person who has to give it.</summary>
    internal static string? AnswerLeft(TransferInfo transfer)
    {
        // Null unless the transfer waits for this side's answer and carries a deadline.
        if (transfer.State != TransferState.AwaitingAcceptance || transfer.AnswerBy is not { } by) return null;
        // Clamped at zero once the deadline has passed: with by at 100 and now at 130 the count is
        // 0, not -30.
        return T.Count("receive.window", Math.Max(0, by - BeamTime.Now()));
    }

    internal string WaitingText => _waiting.Text;
    internal string StateText => _state.Text;

    // Refreshes this row's content. The parties and the numbers change; the row stays.
    public void Update(TransferInfo transfer)
    {
        var list = BeamModel.ListOf(transfer);
        // True when the transfer changes list or state, for example Transferring to Completed; a
        // mere progress report leaves it false.
        var moved = BeamModel.ListOf(Transfer) != list || Transfer.State != transfer.State;
        Transfer = transfer;
        // The button panel is empty only before the first FillButtons, since that always adds the
        // more button, so this also covers the first call.
        if (!_line && (moved || _buttons.Children.Count == 0)) _icon.ShowTransfer(transfer);
        _title.Text = _line ? transfer.DeviceName : Words.Title(transfer);
        // Outside WaitingForDevice the answer countdown wins, then the finished wording, then
        // nothing.
        _waiting.Text = transfer.State != TransferState.WaitingForDevice
            ? AnswerLeft(transfer) ?? Words.Finished(transfer) ?? ""
            : Words.Waiting(transfer);
        // The timer runs only under the same condition AnswerLeft needs to return text.
        if (transfer.State == TransferState.AwaitingAcceptance && transfer.AnswerBy is not null) _answerClock.Start();
        else _answerClock.Stop();
        // Collapsed when empty so no blank line sits between state and bar.
        _waiting.Visibility = _waiting.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _summary.Text = transfer.Direction == TransferDirection.Receive
            ? T.Format("transfer.from", transfer.DeviceName)
            : T.Format("transfer.to", transfer.DeviceName);
        if (transfer.Guest) _summary.Text = T.Get("guest.badge") + " · " + _summary.Text;
        _state.Text = Words.State(transfer);
        // Rows in the Attention list show their state in the critical color.
        _state.SetResourceReference(TextBlock.ForegroundProperty,
            list == TransferList.Attention ? "SystemFillColorCriticalBrush" : "TextFillColorPrimaryBrush");
        // The bar shows only in these five states; the progress text below only while preparing
        // the clipboard.
        var moving = transfer.State is TransferState.PreparingClipboard or TransferState.Paused or TransferState.Transferring or TransferState.Resuming or TransferState.VerifyingIntegrity;
        _bar.Visibility = moving ? Visibility.Visible : Visibility.Collapsed;
        _progress.Visibility = transfer.State == TransferState.PreparingClipboard ? Visibility.Visible : Visibility.Collapsed;
        var fraction = Words.Fraction(transfer);
        // A bar moves forward; a late report showing less done must not pull it back.
        if (transfer.State is TransferState.Paused or TransferState.Transferring
            && fraction < _lastFraction)
            fraction = _lastFraction;
        // Stored after clamping, and in every state: with 0.6 shown, a Transferring report of 0.4
        // keeps 0.6, but a Resuming report of 0.2 resets the baseline to 0.2.
        _lastFraction = fraction;
        _bar.Value = fraction;
        // Screen readers get a truncated whole percent: 0.657 reads as 65 %.
        AutomationProperties.SetName(_bar, $"{(int)(fraction * 100)} %");
        if (transfer.State == TransferState.PreparingClipboard) _progress.Text = Words.Progress(transfer);
        AutomationProperties.SetName(this, $"{_title.Text}, {_summary.Text}, {_state.Text}");
        // Rebuilding only on change keeps buttons stable under frequent progress updates; their
        // handlers keep the snapshot from the rebuild.
        if (moved || _buttons.Children.Count == 0) FillButtons(transfer, list);
        AutomationIds.Apply(_buttons);
    }

    private void FillButtons(TransferInfo transfer, TransferList list)
    {
        // Starts from nothing each time; the switch below adds at most four buttons, then the more
        // button follows.
        _buttons.Children.Clear();
        // The first button gets no left margin and each later one gets 8, so the gaps stay even
        // however many are added.
        void Action(string title, Action action, string? id = null)
        {
            var button = new Button { Content = title, Margin = new Thickness(_buttons.Children.Count == 0 ? 0 : 8, 0, 0, 0) };
            if (id is not null) button.Id(id);
            button.Click += (_, _) => action();
            _buttons.Children.Add(button);
        }
        switch (list)
        {
            case TransferList.Active: case TransferList.Queued:
                // Paused offers Resume, except for a receive paused by the peer; such a row gets
                // neither Resume nor Pause.
                if (transfer.State == TransferState.Paused && !(transfer.Direction == TransferDirection.Receive && transfer.By == Actor.Peer))
                    Action(T.Get("transfer.resume"), () => Command(s => s.ResumeTransferAsync(transfer.TransferId)), "Transfer.Resume");
                else if (transfer.State is TransferState.WaitingForDevice or TransferState.CheckingAvailability or TransferState.Connecting or TransferState.PreparingClipboard or TransferState.Transferring or TransferState.Resuming)
                    Action(T.Get("transfer.pause"), () => Command(s => s.PauseTransferAsync(transfer.TransferId)), "Transfer.Pause");
                // Queued rows also get Try now, which sends the same retry request as Retry.
                if (list == TransferList.Queued) Action(T.Get("transfer.tryNow"), () => Command(s => s.RetryTransferAsync(transfer.TransferId)), "Transfer.TryNow");
                // A withdrawn offer is dismissed by a direct cancel request; any other transfer
                // goes through Cancel and its confirmation.
                if (IsWithdrawnOffer(transfer)) Action(T.New("transfer.dismiss"), () => Command(s => s.CancelTransferAsync(transfer.TransferId)), "Transfer.Dismiss");
                else Action(T.Get("transfer.cancel"), Cancel, "Transfer.Cancel");
                break;
            case TransferList.Attention:
                // A discarded folder is the one failure the receiver can repair alone; the rest are answered
                // where the person sits or cannot be repaired by retrying at all.
                if (transfer.Direction == TransferDirection.Receive && transfer.Error?.Code == "unsafe_path")
                {
                    Action(T.Get("send.chooseFolder"), ChooseFolderAgain, "Transfer.ChooseFolder");
                    break;
                }
                // The type test binds before &&, so this reads as one of three states and an error
                // code outside the three listed; a Failed transfer with unreachable gets Retry
                // plus Diagnostics.
                if (transfer.State is TransferState.Failed or TransferState.NeedsAttention or TransferState.Cancelled && transfer.Error?.Code is not ("identity_mismatch" or "expired" or "not_trusted"))
                {
                    Action(T.Get("transfer.retry"), () => Command(s => s.RetryTransferAsync(transfer.TransferId)), "Transfer.Retry");
                    // What failed is often between the two computers — the firewall, the network profile,
                    // the port — so the repair opens where those settings are.
                    if (transfer.State == TransferState.Failed || transfer.Error?.Code is "unreachable" or "connection_lost")
                        Action(T.Get("diagnostics.open"), () => SettingsWindow.ShowSingle(SettingsSection.Network), "Transfer.Diagnostics");
                }
                else if (transfer.Error?.Code == "identity_mismatch")
                    Action(T.Get("attention.openDevice"), () => _window.ShowDevice(transfer.DeviceId));
                else if (transfer.State == TransferState.Failed || transfer.Error?.Code is "unreachable" or "connection_lost")
                    Action(T.Get("diagnostics.open"), () => SettingsWindow.ShowSingle(SettingsSection.Network));
                break;
            // A received text offers only Show text; other completed receives with a destination
            // offer the folder, with the first saved item selected.
            case TransferList.Completed:
                if (transfer.Direction == TransferDirection.Receive && transfer.State == TransferState.Completed && transfer.Kind == TransferKind.Text)
                {
                    Action(T.New("transfer.showText"), () => Text.TextFeature.ShowReceived(_model, transfer.TransferId, _window), "Transfer.ShowText");
                    break;
                }
                if (transfer.Direction == TransferDirection.Receive && transfer.State == TransferState.Completed && transfer.Destination is { } folder)
                    Action(T.Get("transfer.showInFolder"), () => ShowInFolder(folder, transfer.SavedAs?.FirstOrDefault()));
                break;
        }
        // Added in every branch, so each row ends with the more button.
        var more = new Button { Content = new TextBlock { Text = "\uE712", Style = Ui.IconStyle, FontSize = 14 }, Padding = new Thickness(8, 4, 8, 4), ToolTip = T.Get("TitleBar_More"), Margin = new Thickness(_buttons.Children.Count == 0 ? 0 : 8, 0, 0, 0) }.Id("Transfer.More");
        // A new menu per click, so its enabled state reflects the Transfer at that moment.
        more.Click += (_, _) => RowMenu(more).IsOpen = true;
        _buttons.Children.Add(more);
    }

    /// <summary>The menu of further actions for this transfer.</summary>
    internal ContextMenu RowMenu(UIElement anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Remove stays disabled until the transfer is final or has completed, failed or been
        // cancelled.
        var done = Transfer.IsFinal || Transfer.State is TransferState.Completed or TransferState.Failed or TransferState.Cancelled;
        var remove = new MenuItem { Header = T.Get("transfer.remove"), IsEnabled = done }.Id("Transfer.Remove");
        // The id is captured when the menu is built, so a later Update does not change which
        // transfer is removed.
        var id = Transfer.TransferId;
        remove.Click += (_, _) => Command(s => s.RemoveTransferAsync(id));
        menu.Items.Add(remove);
        return menu;
    }

    private void Command(Func<IBeamService, Task> request)
    {
        // Passes the window and device name along with the request; any further handling of the
        // request is left to BeamModel.Run.
        BeamModel.Run(() => request(_model.Service), _window, Transfer.DeviceName);
    }

    /// <summary>The sender has withdrawn the offer and it cannot be resumed.</summary>
    internal static bool IsWithdrawnOffer(TransferInfo transfer) =>
        transfer.Direction == TransferDirection.Receive && transfer.State == TransferState.Paused
        && transfer.By is Actor.Peer && !transfer.Resumable;

    /// <summary>Pick a folder again for a transfer whose folder was discarded.</summary>
    internal void ChooseFolderAgain()
    {
        var device = _model.Devices.FirstOrDefault(d => d.DeviceId == Transfer.DeviceId);
        // Starts in the device's own receive folder when it has one, else in the general download
        // folder; both may be null.
        var start = device?.ReceiveDir ?? _model.Settings?.DownloadDir;
        var chosen = FolderPicker.Choose(_window, start);
        // A cancelled picker changes nothing.
        if (chosen is null) return;
        // A device with a folder of its own gets the new one; otherwise it becomes the download folder.
        if (device?.ReceiveDir is not null)
            BeamModel.RunFolder(() => _model.Service.SetDeviceReceiveDirAsync(device.DeviceId, chosen), _window);
        else
            _ = _model.ChooseDownloadFolderAsync(chosen, _window);
    }

    internal void Cancel()
    {
        // A transfer part-way through is worth a round trip; one with nothing received yet goes without asking.
        if (Transfer.BytesDone > 0)
        {
            // Cancel is passed as the default result, and Keep maps to it as well.
            var answer = MessageDialog.Ask(_window, T.Get("transfer.cancel.title"), T.Get("transfer.cancel.text"),
                MessageBoxImage.Question, MessageBoxResult.Cancel,
                (T.Get("transfer.cancel.confirm"), MessageBoxResult.OK),
                (T.Get("common.keep"), MessageBoxResult.Cancel));
            // Anything but an explicit confirm leaves the transfer running.
            if (answer != MessageBoxResult.OK) return;
        }
        // The id is taken before the request is sent, so it stays fixed while the request runs.
        var id = Transfer.TransferId;
        BeamModel.Run(() => _model.Service.CancelTransferAsync(id), _window, Transfer.DeviceName);
    }

    /// <summary>Opens the folder a received transfer was saved into, with the first item selected.</summary>
    private static void ShowInFolder(string folder, string? item)
    {
        // With no saved item the folder itself is the target.
        var target = item is null ? folder : Path.Combine(folder, item);
        // The test seam records the decision instead of starting Explorer; Explorer appearing on the
        // screen during a run would take focus from whatever the tests drive first.
        if (ForTests is { } record) { record(target); return; }
        try
        {
            // Selects the item when it exists, otherwise opens the folder if that exists,
            // otherwise does nothing; the path is quoted so spaces survive.
            if (File.Exists(target) || Directory.Exists(target))
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + target + "\"");
            else if (Directory.Exists(folder))
                System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\"");
        }
        catch { /* Without a file manager the transfer is still saved; there is nothing else to do. */ }
    }

    /// <summary>Tests only: receives the decision instead of starting Explorer.</summary>
    internal static Action<string>? ForTests { get; set; }
}
