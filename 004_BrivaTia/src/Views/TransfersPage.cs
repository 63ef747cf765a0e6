/*
 * Shows transfers from the model's transfer lists. Either every list is folded to its first few
 * job groups, with a "Show all" button that switches the model's section, or one list is shown in
 * full when the page is built for it. Items are grouped by job: a group of one becomes a plain
 * row, and a larger group becomes a job row with indented member lines. Collection notifications
 * are coalesced into one background rebuild, and subscriptions are dropped on detach and restored
 * on attach. Every service call from a button goes through Ask.RunAsync with the owning window and
 * the transfer's device name.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using BrivaTia.Text;
using BrivaTia.ViewModels;

namespace BrivaTia.Views;

// The transfers lists, each folded to a few rows with "Show all", or a single
// list in full when the page is opened for that list.
public sealed class TransfersPage : ContentControl
{
    /// <summary>
    /// Counts groups, not transfers, so a job of several transfers takes one slot; a list with 5
    /// groups draws 3 and gets "Show all".
    /// </summary>
    public const int FoldedRows = 3;

    private readonly MainViewModel _model;
    /// <summary>
    /// Null builds the overview of every list; otherwise the page shows only this list, unfolded.
    /// </summary>
    private readonly TransferList? _only;

    // Clearing or retrying many transfers raises one collection notification per
    // item. Let the page rebuild once from the settled model instead.
    private bool _rebuildPending;

    public TransfersPage(MainViewModel model, TransferList? only)
    {
        _model = model;
        _only = only;
        Focusable = false;

        foreach (var list in model.Transfers.Lists)
        {
            list.Items.CollectionChanged += OnChanged;
        }

        DetachedFromVisualTree += (_, _) =>
        {
            foreach (var list in model.Transfers.Lists)
            {
                list.Items.CollectionChanged -= OnChanged;
            }
        };

        // A reattached page resubscribes and catches up with changes made while
        // it was detached.
        AttachedToVisualTree += (_, _) =>
        {
            foreach (var list in model.Transfers.Lists)
            {
                // Removing before adding keeps exactly one handler per list, because the
                // constructor already subscribed before the first attach.
                list.Items.CollectionChanged -= OnChanged;
                list.Items.CollectionChanged += OnChanged;
            }

            Rebuild();
        };
        // Builds content at once so the page has a body before it is ever attached.
        Rebuild();
    }

    public TransferList? Only => _only;

    private void OnChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // The first notification posts a rebuild and every later one returns here until that
        // posted rebuild runs.
        if (_rebuildPending)
        {
            return;
        }

        _rebuildPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before rebuilding, so a change arriving after this point schedules a fresh
            // rebuild rather than being lost.
            _rebuildPending = false;
            Rebuild();
        }, DispatcherPriority.Background);
    }

    private void Rebuild()
    {
        // A non-null _only binds to list and skips the overview below.
        if (_only is not { } list)
        {
            var sections = new List<Control>();
            foreach (var section in _model.Transfers.Lists)
            {
                // Groups are computed once per section: their count decides "Show all" and the
                // first FoldedRows of them are drawn.
                var groups = Groups(section.Items);

                // Only a list with more rows than are shown gets "Show all".
                var headerRow = new DockPanel { Margin = new Thickness(2, 20, 0, 8) };
                if (groups.Count > FoldedRows)
                {
                    var all = Ui.Button(Strings.Get("transfers.showAll"), () => _model.Section = MainViewModel.SectionOf(section.Kind));
                    DockPanel.SetDock(all, Dock.Right);
                    headerRow.Children.Add(all);
                }

                var heading = new TextBlock { Text = section.Title, FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                headerRow.Children.Add(heading);
                sections.Add(headerRow);
                // Emptiness is judged by the section's own Count, not by the groups, and picks the
                // empty line over a card.
                sections.Add(section.Count == 0
                    ? BeamUi.EmptyLine(section.EmptyText)
                    : Rows(groups.Take(FoldedRows)));
            }

            Content = Ui.Page(Strings.Get("nav.transfers"), [.. sections]);
            return;
        }

        // The single-list page draws every group, with no folding and no "Show all".
        var view = _model.Transfers[list];
        Content = view.Count == 0
            ? Ui.Page(view.Title, BeamUi.EmptyState(null, view.EmptyText))
            : Ui.Page(view.Title, Rows(Groups(view.Items)));
    }

    // One group per job, in order of first appearance; a transfer without a job
    // is a group of its own.
    public static IReadOnlyList<IReadOnlyList<TransferItem>> Groups(IEnumerable<TransferItem> items)
        => [.. items.GroupBy(item => item.JobId ?? item.Id).Select(IReadOnlyList<TransferItem> (group) => [.. group])];

    /// <summary>
    /// All groups share one card, and a group's size alone chooses between a plain row and a job
    /// row.
    /// </summary>
    private Control Rows(IEnumerable<IReadOnlyList<TransferItem>> groups)
        => Ui.Card(groups.Select(group => group.Count == 1 ? Row(group[0]) : JobRow(group)).ToArray());

    private StackPanel Actions(TransferItem item)
    {
        var service = _model.Service;
        var id = item.Id;

        var buttons = new List<Control>();
        // Resume and Pause are exclusive, and Resume wins when an item allows both.
        if (item.CanResume)
        {
            buttons.Add(Action(Strings.Get("transfer.resume"), () => service.ResumeTransferAsync(id), item));
        }
        else if (item.CanPause)
        {
            buttons.Add(Action(Strings.Get("transfer.pause"), () => service.PauseTransferAsync(id), item));
        }

        // Try now and Retry both call RetryTransferAsync and differ only by which flag shows them.
        if (item.CanTryNow)
        {
            buttons.Add(Action(Strings.Get("transfer.tryNow"), () => service.RetryTransferAsync(id), item));
        }

        if (item.CanCancel)
        {
            // Cancel bypasses Action because it may ask for confirmation first; Cancel then routes
            // each call through Run itself.
            buttons.Add(Ui.Button(Strings.Get("transfer.cancel"), () => _ = Cancel([item])));
        }

        if (item.CanRetry)
        {
            buttons.Add(Action(Strings.Get("transfer.retry"), () => service.RetryTransferAsync(id), item));
        }

        if (item.CanShowText)
        {
            // Fetches the text first, then opens the window with the reply, all inside Run like
            // the other actions.
            buttons.Add(Action(Strings.Get("transfer.showText"), async () =>
            {
                var reply = await service.GetTextAsync(id);
                ReceivedTextWindow.ShowFor(service, reply);
            }, item));
        }

        // The More button is always appended last, so every row has at least one button.
        buttons.Add(More(item));

        var buttonPanel = Ui.Buttons(buttons.ToArray());
        buttonPanel.Margin = new Thickness(12, 0, 0, 0);
        buttonPanel.VerticalAlignment = VerticalAlignment.Center;
        return buttonPanel;
    }

    // The "More" button's menu holds Remove, enabled only where the transfer
    // can be removed.
    private Button More(TransferItem item)
    {
        // The click handler is empty because the button works by opening the flyout attached
        // below.
        var trigger = Ui.GlyphButton(
            "\uE825",
            Strings.Get("TitleBar_More"),
            () => { });

        var remove = new MenuItem
        {
            Header = Strings.Get("transfer.remove"),
            IsEnabled = item.CanRemove
        };
        AutomationProperties.SetName(remove, Strings.Get("transfer.remove"));
        // Remove is reported through Run with the device name, the same as the row's buttons.
        remove.Click += (_, _) => _ = Run(() => _model.Service.RemoveTransferAsync(item.Id), item.DeviceName);

        var menu = new MenuFlyout();
        menu.Items.Add(remove);

        trigger.Flyout = MenuPlacement.DropDown(menu, trigger);
        return trigger;
    }

    private Button Action(string title, Func<Task> command, TransferItem item)
        => Ui.Button(title, () => Run(command, item.DeviceName));

    /// <summary>
    /// Shared by every action, so errors are handled with the page's window and the transfer's
    /// device name.
    /// </summary>
    private Task Run(Func<Task> command, string? device)
        => Ask.RunAsync(Ui.WindowOf(this), command, device);

    // Cancelling a transfer that has already delivered bytes asks first.
    private async Task Cancel(IReadOnlyList<TransferItem> items, bool deliveredBefore = false)
    {
        // deliveredBefore lets the job row force a confirmation from the job's own state even when
        // none of the listed items shows bytes done.
        if (deliveredBefore
            || items.Any(i => i.BytesDone > 0))
        {
            if (!await Ask.ConfirmAsync(Ui.WindowOf(this),
                    Strings.Get("transfer.cancel.title"),
                    Strings.Get("transfer.cancel.text"),
                    Strings.Get("transfer.cancel.confirm"),
                    Strings.Get("common.keep"),
                    MessageBoxImage.Question))
            {
                return;
            }
        }

        // Cancels one at a time, awaiting each, so each transfer gets its own Run and error
        // handling.
        foreach (var item in items)
        {
            await Run(() => _model.Service.CancelTransferAsync(item.Id), item.DeviceName);
        }
    }

    private Control Row(TransferItem item)
        => Line(item, item.Title, item.Detail + ", " + item.StateText, false);

    private Control Line(TransferItem item, string title, string detail, bool inJob)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = inJob ? new Thickness(46, 6, 16, 6) : new Thickness(16, 10, 16, 10)
        };

        var actions = Actions(item);
        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        // Member lines skip the direction icon; their left margin of 46 equals the job row's 16
        // plus the 18-wide icon plus its 12 gap, so they align under the job title.
        if (!inJob)
        {
            var icon = Ui.Icon(item.Direction == TransferDirection.Receive ? "\uF151" : "\uF1A5", 18);
            icon.Margin = new Thickness(0, 0, 12, 0);
            icon.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(icon);
        }

        var column = new StackPanel { Spacing = 2 };
        column.Children.Add(new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis });

        var meta = Ui.Secondary(detail);
        // Items in NeedsAttention get their detail text in the critical colour.
        if (item.List == TransferList.NeedsAttention)
        {
            Palette.Brush(meta, TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
        }

        column.Children.Add(meta);

        if (item.ShowsProgress)
        {
            // The bar runs from 0 to 1, so Progress is taken as a fraction, and its accessible
            // name is the state text.
            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Value = item.Progress, Height = 4, MinHeight = 4, Margin = new Thickness(0, 6, 0, 0) };
            Palette.Brush(bar, TemplatedControl.ForegroundProperty, "BeamFillBrush");
            AutomationProperties.SetName(bar, item.StateText);
            column.Children.Add(bar);
        }

        Grid.SetColumn(column, 1);
        row.Children.Add(column);

        // Screen readers get the title and detail as one name for the whole row.
        AutomationProperties.SetName(row, title + ", " + detail);
        return row;
    }

    // A job's own row: the first member's title over the job summary, with the
    // members underneath at an indent.
    private Control JobRow(IReadOnlyList<TransferItem> members)
    {
        // Groups keeps the order of first appearance, so the first member is the earliest listed
        // one.
        var oldest = members[0];
        var job = _model.Transfers.Job(oldest.JobId);
        // Without a known job, the summary falls back to a count of the members shown.
        var summary = job?.Text ?? Strings.Count("transfer.toDevices", members.Count);
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16, 10, 16, 4)
        };

        var icon = Ui.Icon("\uF1A5", 18);
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(icon);

        var column = new StackPanel { Spacing = 2 };
        column.Children.Add(new TextBlock { Text = oldest.Title, TextTrimming = TextTrimming.CharacterEllipsis });
        column.Children.Add(Ui.Secondary(summary));
        Grid.SetColumn(column, 1);
        row.Children.Add(column);

        // Open members only; the members' controls still act on single transfers.
        // A job that already delivered payload is confirmed for.
        var open = members.Where(m => m.CanCancel).ToList();
        // Uses the job's own open count when known, otherwise the listed cancellable members. A
        // job reporting 3 open with 1 cancellable here still shows the button for that one, and an
        // unknown job with a single open member shows none.
        if ((job?.Open ?? open.Count) > 1 && open.Count > 0)
        {
            // Confirmation also follows the job's AnyDelivered flag, not only the bytes of the
            // listed members.
            var cancelAll = Ui.Button(Strings.Get("transfer.cancelAll"), () => _ = Cancel(open, job?.AnyDelivered ?? false));
            cancelAll.VerticalAlignment = VerticalAlignment.Top;
            cancelAll.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(cancelAll, 2);
            row.Children.Add(cancelAll);
        }

        AutomationProperties.SetName(row, oldest.Title + ", " + summary);

        var group = new StackPanel();
        group.Children.Add(row);
        foreach (var member in members)
        {
            // Member lines use the device name as their title and the state alone as their detail.
            group.Children.Add(Line(member, member.DeviceName, member.StateText, true));
        }

        return group;
    }
}
