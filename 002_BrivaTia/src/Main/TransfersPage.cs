/*
 * Builds a scrolling WPF list of transfers from a BeamModel. It rebuilds every row when the model
 * raises Changed, and updates existing rows in place when a single transfer changes. Fill clears
 * the panel and both lookup maps, then Section adds a heading and rows for each list. Transfers
 * sharing a job id become one JobRow, and the rest become TransferRows. Detach removes the two
 * model handlers the constructor adds, and files dropped onto the page open a send dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;
using BrivaTia.Settings;
using static BrivaTia.Foundation.AutomationIds;

namespace BrivaTia.Main;

/// <summary>The transfers list: Active/Queued/Completed/Attention, where the transfers of one job share a single row.</summary>
public sealed class TransfersPage : ScrollViewer
{
    /// <summary>
    /// Number of units (jobs or lone transfers) listed per section when all four sections are
    /// shown.
    /// </summary>
    private const int Folded = 3;
    private readonly BeamModel _model;
    private readonly MainWindow _window;
    private readonly StackPanel _stack = new();
    /// <summary>
    /// Maps transfer id to its row, including rows nested inside job rows, so OnTransfer can reach
    /// any displayed transfer.
    /// </summary>
    private readonly Dictionary<string, TransferRow> _rows = new();
    /// <summary>
    /// Holds only jobs that have two or more transfers in the same list, since single-transfer jobs
    /// get a plain row.
    /// </summary>
    private readonly Dictionary<string, JobRow> _jobs = new();
    /// <summary>
    /// Null shows all four sections folded; a value shows that list alone, unfolded, with a
    /// 28-point title.
    /// </summary>
    private TransferList? _filter;

    internal TransfersPage(BeamModel model, MainWindow window)
    {
        _model = model;
        _window = window;
        Content = _stack;
        Id(this, "Transfers.Page");
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _stack.Margin = new Thickness(24, 12, 24, 24);
        Focusable = false;
        AllowDrop = true;
        Drop += (_, e) =>
        {
            IReadOnlyList<string>? files = FilePicker.Dropped(e.Data);
            if (files != null) SendTo.Open(_model, files, this);
        };
        _model.Changed += Fill;
        _model.TransferChanged += OnTransfer;
    }

    internal void Detach()
    {
        _model.Changed -= Fill;
        _model.TransferChanged -= OnTransfer;
    }

    internal TransferList? Filter
    {
        get => _filter;
        // Setting always rebuilds the page, even when the value is unchanged.
        set { _filter = value; Fill(); }
    }

    internal IReadOnlyDictionary<string, TransferRow> Rows => _rows;

    /// <summary>
    /// A transfer that is not on screen, because it is folded away or was never listed, matches no
    /// entry and is ignored until the next Fill.
    /// </summary>
    private void OnTransfer(TransferInfo transfer)
    {
        TransferRow? row;
        if (_rows.TryGetValue(transfer.TransferId, out row)) row.Update(transfer);
        string? jobId = transfer.JobId;
        JobRow? job;
        if (jobId != null && _jobs.TryGetValue(jobId, out job)) job.Refresh();
    }

    private void Fill()
    {
        _stack.Children.Clear();
        _rows.Clear();
        _jobs.Clear();
        // Both maps are emptied so no stale row receives updates after the rebuild.
        TransferList?[] lists = _filter != null
            ? [_filter]
            : [TransferList.Active, TransferList.Queued, TransferList.Completed, TransferList.Attention];
        foreach (TransferList list in lists) Section(list, folded: _filter == null);
        Apply(_stack);
    }

    private void Section(TransferList list, bool folded)
    {
        List<TransferInfo> all = _model.In(list).ToList();
        // The count is read before this heading is added, so only the first section gets the
        // smaller top gap: 8 instead of 24.
        DockPanel heading = new() { Margin = new Thickness(2, _stack.Children.Count == 0 ? 8 : 24, 0, 8) };
        if (list == TransferList.Completed && all.Count > 0)
        {
            Button clear = new() { Content = T.Get("transfers.clearCompleted") };
            clear.Click += async (_, _) => await BeamModel.Run(() => _model.Service.ClearFinishedTransfersAsync(), _window);
            DockPanel.SetDock(clear, Dock.Right);
            heading.Children.Add(clear);
        }
        if (folded && all.Count > Folded)
        {
            Button more = new() { Content = T.Get("transfers.showAll"), Margin = new Thickness(8, 0, 0, 0) };
            more.Click += (_, _) => _window.Show(SectionOf(list));
            DockPanel.SetDock(more, Dock.Right);
            heading.Children.Add(more);
        }
        // The title is added after the right-docked buttons so it fills the space left of them.
        TextBlock title = new() { Text = Title(list), FontSize = _filter != null ? 28 : 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        heading.Children.Add(title);
        _stack.Children.Add(heading);
        if (list == TransferList.Queued && all.Count > 0) _stack.Children.Add(Footer(T.Get("queued.note")));
        if (list == TransferList.Completed) _stack.Children.Add(OlderInHistory());
        if (all.Count == 0)
        {
            TextBlock empty = SettingsKit.Secondary(Empty(list), 0, 2);
            empty.Margin = new Thickness(2, 0, 0, 0);
            empty.FontSize = 13;
            _stack.Children.Add(empty);
            return;
        }
        // A transfer without a job id is keyed by its own id and forms its own unit. For example,
        // A and B in job1, C with no job, and D in job2 give three units in first-seen order:
        // job1, C, job2.
        List<IGrouping<string, TransferInfo>> units = all.GroupBy(t => t.JobId ?? t.TransferId).ToList();
        IEnumerable<IGrouping<string, TransferInfo>> shown = folded ? units.Take(Folded) : units;
        foreach (IGrouping<string, TransferInfo> unit in shown)
        {
            List<TransferInfo> transfers = unit.ToList();
            // A job with just one transfer in this list is shown as an ordinary row under its
            // transfer id.
            if (transfers.Count == 1)
            {
                TransferRow row = Id(new TransferRow(_model, _window, transfers[0], false), "Transfers.Transfer." + transfers[0].TransferId);
                _rows[transfers[0].TransferId] = row;
                _stack.Children.Add(row);
            }
            else
            {
                JobRow job = Id(new JobRow(_model, _window, unit.Key, transfers), "Transfers.Job." + unit.Key);
                // The job's inner rows are registered individually so per-transfer updates reach
                // them directly.
                foreach (TransferRow row in job.Lines) _rows[row.Transfer.TransferId] = row;
                _jobs[unit.Key] = job;
                _stack.Children.Add(job);
            }
        }
    }

    private TextBlock OlderInHistory()
    {
        Hyperlink link = new(new Run(T.New("transfers.olderInHistory")));
        link.Click += (_, _) => _window.Show(BrivaTia.Main.Section.History);
        return Id(new TextBlock(link) { FontSize = 12, Margin = new Thickness(2, 0, 0, 8), TextWrapping = TextWrapping.Wrap }, "Transfers.OlderInHistory");
    }

    private static TextBlock Footer(string text)
    {
        TextBlock footer = SettingsKit.Secondary(text, 2, 0);
        footer.Margin = new Thickness(2, 0, 0, 8);
        return footer;
    }

    /// <summary>
    /// Any list other than the first three falls through to the attention title, as do Empty and
    /// SectionOf below.
    /// </summary>
    internal static string Title(TransferList list) => list switch
    {
        TransferList.Active => T.Get("transfers.active"),
        TransferList.Queued => T.Get("transfers.queued"),
        TransferList.Completed => T.Get("transfers.completed"),
        _ => T.Get("transfers.attention"),
    };

    private static string Empty(TransferList list) => list switch
    {
        TransferList.Active => T.Get("empty.active"),
        TransferList.Queued => T.Get("empty.queued"),
        TransferList.Completed => T.Get("empty.completed"),
        _ => T.Get("empty.attention"),
    };

    /// <summary>
    /// Maps a list to the window section that the show-all button navigates to.
    /// </summary>
    private static Section SectionOf(TransferList list) => list switch
    {
        TransferList.Active => BrivaTia.Main.Section.Active,
        TransferList.Queued => BrivaTia.Main.Section.Queued,
        TransferList.Completed => BrivaTia.Main.Section.Completed,
        _ => BrivaTia.Main.Section.Attention,
    };
}
