using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;
using BrivaTia.Settings;

namespace BrivaTia.Main;

/// <summary>
/// Een overdracht aan meer dan één apparaat in de app-interface. De bestanden bestaan (mits
/// meerdere) éénmaal; dat zijn dus niet N rijen, maar hun apparaten zijn uitgeklapt eronder. Zelf
/// een rij, klik er is zonder betekenis.
/// </summary>
public sealed class JobRow : Border
{
    private readonly BeamModel _model;
    private readonly MainWindow _window;
    private readonly string _job;
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _summary = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Button _cancelAll;

    internal IReadOnlyList<TransferRow> Lines { get; }
    internal Expander Devices { get; }
    internal Button CancelAllButton => _cancelAll;

    internal JobRow(BeamModel model, MainWindow window, string job, IReadOnlyList<TransferInfo> members)
    {
        _model = model;
        _window = window;
        _job = job;

        SetResourceReference(StyleProperty, "Card");
        Padding = new Thickness(16, 12, 16, 8);
        Margin = new Thickness(0, 0, 0, 6);
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        _cancelAll = new Button { Content = T.Get("transfer.cancelAll"), VerticalAlignment = VerticalAlignment.Top }
            .Id("Transfer.CancelAll");
        _cancelAll.Click += (_, _) => CancelAll();

        var glyph = new TextBlock
        {
            Text = "\uE8B7",
            Style = Ui.IconStyle,
            FontSize = 20,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };

        var head = new DockPanel();
        DockPanel.SetDock(glyph, Dock.Left); head.Children.Add(glyph);
        DockPanel.SetDock(_cancelAll, Dock.Right); head.Children.Add(_cancelAll);
        head.Children.Add(new StackPanel { Children = { _title, _summary } });

        // Each member becomes a full transfer row showing its device, with an id derived from its
        // transfer id.
        Lines = members.Select(m => new TransferRow(model, window, m, line: true)
                       .Id("Transfers.Transfer." + m.TransferId))
                       .ToList();

        var memberRows = new StackPanel { Margin = new Thickness(34, 0, 0, 0) };
        foreach (var line in Lines)
        {
            // Dividers go only between rows, never before the first.
            if (memberRows.Children.Count > 0) memberRows.Children.Add(Kit.Divider());
            memberRows.Children.Add(line);
        }

        Devices = new Expander
        {
            Header = T.Count("transfer.toDevices", members.Count),
            Content = memberRows,
            IsExpanded = true,
            Margin = new Thickness(0, 6, 0, 0),
        }.Id("Transfer.Devices");

        Child = new StackPanel { Children = { head, Devices } };
        Refresh();
    }

    /// <summary>Naam, hoeveel en hoeveel al afgeleverd; alles afbreken alleen zolang er meer dan één loopt.</summary>
    internal void Refresh()
    {
        var all = _model.Transfers.Where(t => t.JobId == _job).ToList();
        if (all.Count == 0) all = Lines.Select(l => l.Transfer).ToList();

        // The list is never empty here: when the model no longer holds any transfer of this job,
        // the rows built at construction stand in, so all[0] is always readable.
        _title.Text = Words.Title(all[0]);
        var done = all.Count(t => t.State == TransferState.Completed);
        _summary.Text = T.Count("transfer.toDevices", all.Count) + ", " + T.Format("transfer.delivered", done, all.Count);
        // Cancel-all shows only while at least two transfers are still running; with one left,
        // that transfer's own row is enough.
        _cancelAll.Visibility = all.Count(t => !t.IsFinal) > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Screen readers read the row as its title and summary, so the name is rebuilt on every
        // refresh.
        AutomationProperties.SetName(this, _title.Text + ", " + _summary.Text);
    }

    /// <summary>
    /// Annuleert wat er nog loopt. Als er al iets overgekomen is wordt er eerst gevraagd, want dat
    /// bestand staat gewoon op een ontvanger en verdwijnt niet om de annulering. Dezelfde grens die
    /// op de kaart en in History.xaml.cs wordt getrokken.
    /// </summary>
    private void CancelAll()
    {
        var active = _model.Transfers.Where(t => t.JobId == _job && !t.IsFinal).ToList();
        // The question is asked only when something has already reached a receiver: bytes moved on
        // a running transfer, or any transfer of the job done. A cancel of untouched transfers
        // goes ahead without asking.
        if (active.Any(t => t.BytesDone > 0) || _model.Transfers.Any(t => t.JobId == _job && t.State == TransferState.Completed))
            if (MessageDialog.Ask(_window, T.Get("transfer.cancel.title"), T.Get("transfer.cancel.text"),
                                  MessageBoxImage.Question, MessageBoxResult.Cancel,
                                  new(string, MessageBoxResult)[] { (T.Get("transfer.cancel.confirm"), MessageBoxResult.OK), (T.Get("common.keep"), MessageBoxResult.Cancel) })
                != MessageBoxResult.OK) return;

        // The active list is taken before the question, so a transfer that finished meanwhile
        // still gets a cancel request. Each cancel runs on its own and errors name that transfer's
        // device.
        foreach (var transfer in active)
            _ = BeamModel.Run(() => _model.Service.CancelTransferAsync(transfer.TransferId), _window, transfer.DeviceName);
    }
}
