/*
 * Shows the main window on its Transfers page and starts a long send on the fake service. The
 * transfer is then paused and resumed through the row's buttons, found by their accessible name
 * from the string table. After each click the test waits for both the service state and the next
 * button.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.ViewModels;
using BrivaTia.Views;
using static BrivaTia.Tests.FakeBeamServiceTests;
using static BrivaTia.Tests.PairingFlowTests;

namespace BrivaTia.Tests;

/// <summary>The main window's Transfers page, over the fake service.</summary>
public class TransfersPageTests
{
    [Fact]
    public Task ATransferIsPausedAndResumedFromItsRow() => UiThread.Run(async () =>
    {
        await using var service = Fast();
        var model = await Ready(service);
        var window = new MainWindow(model);
        window.Show();
        model.Section = Section.Transfers;
        // A sparse file: the fake reads only its length, which keeps the send running past the clicks.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "film.mkv");
        // 20L << 30 is 20 GiB, set as a length without writing any data.
        using (var big = File.Create(file)) big.SetLength(20L << 30);
        var sent = await service.SendToAsync([service.Devices.First(d => d.DisplayName == "Office PC").DeviceId], [file]);
        // Searched afresh on each call, since the pause and resume buttons come and go with the
        // transfer's state; it returns null until one appears.
        Button? Action(string key) => window.CurrentPage?.GetLogicalDescendants().OfType<Button>()
            .FirstOrDefault(b => AutomationProperties.GetName(b) == Strings.Get(key));
        TransferState State() => service.Transfers.Single(t => t.TransferId == sent.TransferId).State;

        await Until(() => window.CurrentPage is TransfersPage && Action("transfer.pause") is not null);
        Click(Action("transfer.pause")!);
        // Waiting for both conditions makes the next click land on a row that already shows
        // resume.
        await Until(() => State() == TransferState.Paused && Action("transfer.resume") is not null);
        Click(Action("transfer.resume")!);
        await Until(() => State() == TransferState.Transferring && Action("transfer.pause") is not null);
        window.Close();
        File.Delete(file);
    });
}
