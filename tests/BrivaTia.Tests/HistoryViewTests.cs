/*
 * Sends three files to the first device, opens the History section of the main window, and checks
 * that the search box and then the type filter narrow the rows. Rows are compared by their first
 * item's name.
 */
using BrivaTia.Client;
using BrivaTia.ViewModels;
using BrivaTia.Views;
using static BrivaTia.Tests.FakeBeamServiceTests;
using static BrivaTia.Tests.PairingFlowTests;

namespace BrivaTia.Tests;

/// <summary>The main window's History page, over the fake service.</summary>
public class HistoryViewTests
{
    [Fact]
    public Task ASearchLeavesTheMatchingRowsAndAFilterNarrowsThem() => UiThread.Run(async () =>
    {
        await using var service = Fast();
        var model = await Ready(service);
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "budget.ods", "budget.png", "notes.txt" })
        {
            await File.WriteAllTextAsync(Path.Combine(folder, name), name);
            await service.SendToAsync([service.Devices[0].DeviceId], [Path.Combine(folder, name)]);
        }
        // The page is opened only once all three sends have completed, so every row can appear.
        await Until(() => service.Transfers.Count(t => t.State == TransferState.Completed) == 3);
        var window = new MainWindow(model);
        window.Show();
        model.Section = Section.History;
        await Until(() => window.CurrentPage is HistoryView);
        var history = (HistoryView)window.CurrentPage!;
        // Names are sorted so the comparisons do not depend on the order rows are shown in.
        string[] Shown() => [.. history.Rows.Values.Select(r => r.Entry.Items[0]).Order()];

        await Until(() => Shown().Length == 3);
        history.SearchBox.Text = "budget";
        await Until(() => Shown().SequenceEqual(["budget.ods", "budget.png"]));
        // The filter applies on top of the search: of the two budget files only the image remains.
        history.Select(history.TypeFilter, HistoryCategory.Images);
        await Until(() => Shown().SequenceEqual(["budget.png"]));
        window.Close();
    });
}
