using BrivaTia.Client;
using BrivaTia.Shell;
using BrivaTia.ViewModels;

namespace BrivaTia.Tests;

/// <summary>The main window's model over the fake service, joined as App joins them.</summary>
public class MainViewModelTests
{
    [Fact]
    public Task TheCoreComesUpAndTheModelShowsItsDevicesAndAFinishedTransfer() => UiThread.Run(async () =>
    {
        await using var service = new FakeBeamService(new FakeOptions
        {
            TimeScale = 0.01, StartDelay = TimeSpan.FromSeconds(20), IncomingPairingAfter = null,
            IncomingOfferAfter = null, SeedTransfers = false,
        });
        using var model = new MainViewModel(service);
        var phases = new List<CorePhase> { model.Core };
        model.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.Core)) phases.Add(model.Core); };

        await service.StartAsync();
        await model.LoadSettingsAsync();
        await FakeBeamServiceTests.Until(() => model.Core == CorePhase.Ready);
        Assert.Equal([CorePhase.Stopped, CorePhase.Starting, CorePhase.Ready], phases);
        Assert.Contains(model.Devices.Trusted, d => d.Name == "Anna's MacBook");

        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "plan.pdf");
        await File.WriteAllTextAsync(file, "plan");
        var sent = await service.SendToAsync([service.Devices[0].DeviceId], [file]);
        await FakeBeamServiceTests.Until(() => model.Transfers.Completed.Items.Any(t => t.Id == sent.TransferId));
        Assert.DoesNotContain(model.Transfers.Active.Items, t => t.Id == sent.TransferId);
    });

    [Fact]
    public void EachStartCommandChoosesItsFirstWindow()
    {
        Assert.Equal(StartupWindow.Show, FocusGate.AtStart("show", trayKeepsIt: true));
        Assert.Equal(StartupWindow.Settings, FocusGate.AtStart("settings", trayKeepsIt: false));
        Assert.Equal(StartupWindow.None, FocusGate.AtStart("background", trayKeepsIt: true));
        Assert.Equal(StartupWindow.WhenReady, FocusGate.AtStart("background", trayKeepsIt: false));
    }
}
