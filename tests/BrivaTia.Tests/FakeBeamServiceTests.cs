using BrivaTia.Client;

namespace BrivaTia.Tests;

public class FakeBeamServiceTests
{
    internal static FakeBeamService Fast() => new(new FakeOptions
    {
        TimeScale = 0.01, IncomingPairingAfter = null, IncomingOfferAfter = null, SeedTransfers = false,
    });

    internal static async Task Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(20))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    [Fact]
    public async Task StartsWithItsSeededDevices()
    {
        await using var service = Fast();
        await service.StartAsync();
        Assert.Equal(CoreState.Ready, service.State);
        var devices = await service.ListDevicesAsync();
        Assert.Contains(devices, d => d.DisplayName == "Anna's MacBook");
        Assert.Equal(devices.Count, service.Devices.Count);
    }

    [Fact]
    public async Task ASendOfFilesCompletesAndIsInHistory()
    {
        await using var service = Fast();
        await service.StartAsync();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.txt");
        await File.WriteAllTextAsync(file, "hello");
        var device = service.Devices[0];

        var sent = await service.SendToAsync([device.DeviceId], [file]);

        await Until(() => service.Transfers.Any(t => t.TransferId == sent.TransferId && t.State == TransferState.Completed));
        var listed = Assert.Single(await service.ListTransfersAsync(), t => t.TransferId == sent.TransferId);
        Assert.Equal(5, listed.TotalBytes);
        var history = await service.ListHistoryAsync(new HistoryQuery { Query = "notes" });
        var entry = Assert.Single(history.Entries);
        Assert.Equal(TransferState.Completed, entry.State);
        Assert.Equal(device.DeviceId, entry.DeviceId);
    }

    [Fact]
    public async Task PairingByCodeAddsADevice()
    {
        await using var service = Fast();
        await service.StartAsync();
        var before = service.Devices.Count;
        PairingVerification? verify = null;
        PairingResult? result = null;
        service.PairingVerify += (_, v) => verify = v;
        service.PairingFinished += (_, r) => result = r;

        var id = await service.PairWithCodeAsync("012345-ACD-EFH-JKL");
        await Until(() => verify != null);
        await service.ConfirmPairingAsync(id, matches: true);
        await Until(() => result != null);

        Assert.True(result!.Ok);
        var devices = await service.ListDevicesAsync();
        Assert.Equal(before + 1, devices.Count);
        Assert.Contains(devices, d => d.DeviceId == result.Device!.DeviceId);
    }

    [Fact]
    public async Task ASettingsChangeIsReadBack()
    {
        await using IBeamService service = Fast();
        await service.StartAsync();
        await service.UpdateSettingsAsync(new SettingsChange { DeviceName = "  Study PC ", ApprovalWindowSecs = 5 });
        var settings = await service.GetSettingsAsync();
        Assert.Equal("Study PC", settings.DeviceName);
        Assert.Equal(15, settings.ApprovalWindowSecs);
        Assert.Equal("Study PC", (await service.GetStatusAsync()).DeviceName);
        await Assert.ThrowsAsync<BeamException>(() => service.UpdateSettingsAsync(new SettingsChange { ListenPort = 70000 }));
    }
}
