using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.History;
using BrivaTia.Pairing;
using BrivaTia.Text;
using BrivaTia.ViewModels;
using BrivaTia.Views;
using static BrivaTia.Tests.FakeBeamServiceTests;

namespace BrivaTia.Tests;

/// <summary>The Linux app's sending, receiving and text, through its own windows and models.</summary>
public class AppTransferTests
{
    static async Task<(FakeBeamService, MainViewModel)> Started()
    {
        var service = Fast();
        await service.StartAsync();
        var model = new MainViewModel(service);
        await Until(() => model.Devices.Trusted.Count > 0);
        return (service, model);
    }

    [Fact]
    public Task OwnFilesSentToADeviceCompleteAndAreFoundInHistory() => UiThread.Run(async () =>
    {
        var (service, model) = await Started();
        await using var _ = service;
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "budget.ods");
        await File.WriteAllTextAsync(file, "figures");
        var window = new MainWindow(model);
        window.Show();
        FilePicker.ForTests = folder => folder ? [] : [file];
        try { window.KeyPress(Key.O, RawInputModifiers.Control, PhysicalKey.O, "o"); await Until(() => SendTo.Current != null); }
        finally { FilePicker.ForTests = null; }

        var send = SendTo.Current!;
        Assert.Equal([file], send.Paths);
        var (box, device) = send.Choices.First(c => c.Box.IsEnabled && c.Device.Reach == Reach.LocalDirect);
        box.IsChecked = true;
        await send.Send();
        await Until(() => model.Transfers.Completed.Items.Any(i => i.Title == "budget.ods"));

        var query = HistoryRules.Query(" budget ", TransferDirection.Send, device.Id, false, null,
            TransferState.Completed, HistoryPeriod.Today, DateTimeOffset.Now);
        var page = await service.ListHistoryAsync(query);
        Assert.Contains(page.Entries, e => e.SourcePaths.Contains(file) && e.DeviceId == device.Id);
        window.Close();
    });

    [Fact]
    public Task AnOfferAcceptedGoesToTheChosenFolderAndADeclinedOneDoesNot() => UiThread.Run(async () =>
    {
        var (service, _) = await Started();
        await using var __ = service;
        using var follow = ReceiveWindow.Follow(service);
        var chosen = Directory.CreateTempSubdirectory().FullName;
        ReceiveWindow.SettingsFolder = () => chosen;
        try
        {
            var accepted = service.SimulateIncomingOffer()!;
            await Until(() => ReceiveWindow.Open.Any(w => w.Offer.Transfer.TransferId == accepted));
            var window = ReceiveWindow.Open.Single(w => w.Offer.Transfer.TransferId == accepted);
            Assert.Equal(chosen, window.Folder);
            await window.Answer(true);

            var declined = service.SimulateIncomingOffer()!;
            await Until(() => ReceiveWindow.Open.Any(w => w.Offer.Transfer.TransferId == declined));
            await ReceiveWindow.Open.Single(w => w.Offer.Transfer.TransferId == declined).Answer(false);

            await Until(() => service.Transfers.Any(t => t.TransferId == accepted && t.State == TransferState.Completed));
            Assert.Equal(chosen, service.Transfers.Single(t => t.TransferId == accepted).Destination);
            Assert.Equal(TransferState.Failed, service.Transfers.Single(t => t.TransferId == declined).State);
        }
        finally { ReceiveWindow.SettingsFolder = () => null; }
    });

    [Fact]
    public Task AReceivedTextOpensItsWindowAndSaves() => UiThread.Run(async () =>
    {
        var (service, _) = await Started();
        await using var __ = service;
        using var follow = TextFeature.Follow(service);
        using var asks = ReceiveWindow.Follow(service);
        var saved = Path.Combine(Directory.CreateTempSubdirectory().FullName, "note.txt");
        TextFeature.SaveForTests = _ => saved;
        try
        {
            var id = service.SimulateIncomingText("Gate code 4711")!;
            await Until(() => ReceiveWindow.Open.Any(w => w.Offer.Transfer.TransferId == id));
            await ReceiveWindow.Open.Single(w => w.Offer.Transfer.TransferId == id).Answer(true);
            await Until(() => ReceivedTextWindow.Open.Any(w => w.Message.Text == "Gate code 4711"));
            var window = ReceivedTextWindow.Open.Single(w => w.Message.Text == "Gate code 4711");
            Assert.Equal("note.txt", await window.Save());
            Assert.Equal("Gate code 4711", await File.ReadAllTextAsync(saved));
            window.Close();
        }
        finally { TextFeature.SaveForTests = null; }
    });

    [Fact]
    public Task TextPastTheLimitCannotBeSent() => UiThread.Run(async () =>
    {
        var (service, model) = await Started();
        await using var _ = service;
        var preview = TextSendPreview.Open(model, SendItem.Of(new string('x', TextLimits.MaxBytes + 1)), model.Devices.Trusted[0].Id, null);
        await preview.Checked;
        Assert.False(preview.Fits);
        Assert.False(preview.SendButton.IsEnabled);
        Assert.False(await preview.Send());
        preview.Close();
    });

    [Fact]
    public void APictureThatSaysItIsHugeOrIsNoPictureIsNotDecoded()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        byte[] huge = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 1, 0, 0, 0, 1, 0, 0, 8, 6, 0, 0, 0];
        File.WriteAllBytes(Path.Combine(folder, "huge.png"), huge);
        File.WriteAllText(Path.Combine(folder, "note.png"), "not a picture at all");
        Assert.Null(Platform.Thumbnails.DecodeLimited(Path.Combine(folder, "huge.png"), 432));
        Assert.Null(Platform.Thumbnails.DecodeLimited(Path.Combine(folder, "note.png"), 432));
    }

    [Fact]
    public void OnlyALinkOnItsOwnIsALink()
    {
        Assert.Equal(TextKind.Link, TextRules.Classify("  https://example.org/a?b=1 \n"));
        Assert.Equal(TextKind.Text, TextRules.Classify("see https://example.org/a"));
        Assert.Equal(TextKind.Text, TextRules.Classify("https://example.org/" + new string('a', TextRules.MaxLinkLength)));
        Assert.Equal(TextKind.Text, TextRules.Classify("file:///etc/passwd"));
    }
}
