/*
 * Tests the main window's model joined to a service as the app joins them. Over the fake it
 * records the core's phases from Stopped to Ready and checks that a finished send lands on the
 * Completed list and page. Over the real setup with a missing core, each try again rebuilds the
 * failed core page, and the try that finds a core loads the settings. The last test checks which
 * first window each start command picks.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using BrivaTia.Client;
using BrivaTia.LinuxHost;
using BrivaTia.Shell;
using BrivaTia.ViewModels;
using BrivaTia.Views;
using static BrivaTia.Tests.FakeBeamServiceTests;

namespace BrivaTia.Tests;

/// <summary>The main window's model over the fake service, joined as App joins them.</summary>
public class MainViewModelTests
{
    [Fact]
    public Task TheCoreComesUpAndTheModelShowsItsDevicesAndAFinishedTransfer() => UiThread.Run(async () =>
    {
        // The start delay gives the Starting phase time to be recorded between Stopped and Ready.
        await using var service = new FakeBeamService(new FakeOptions
        {
            TimeScale = 0.01, StartDelay = TimeSpan.FromSeconds(20), IncomingPairingAfter = null,
            IncomingOfferAfter = null, SeedTransfers = false,
        });
        using var model = new MainViewModel(service);
        // The first entry is the phase before the start, so the list holds the whole sequence.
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
        // A completed transfer must also have left the active list.
        Assert.DoesNotContain(model.Transfers.Active.Items, t => t.Id == sent.TransferId);
        // Each list's page shows that list: the finished send is on Completed, not on Needs attention.
        static IEnumerable<string?> Texts(Control page) => page.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);
        Assert.Contains("plan.pdf", Texts(new TransfersPage(model, TransferList.Completed)));
        Assert.DoesNotContain("plan.pdf", Texts(new TransfersPage(model, TransferList.NeedsAttention)));
    });

    [Fact]
    public Task EachTryAgainRebuildsTheCorePageAndOneThatReachesReadyLoadsTheSettings() => UiThread.Run(async () =>
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var core = Path.Combine(data, "beam-cored");
        // Nothing exists at the core path yet, so the first start fails.
        await using var service = BeamServices.ForApp(["--core", core, "--data-dir", data]);
        using var model = new MainViewModel(service);
        await Assert.ThrowsAsync<BeamException>(() => service.StartAsync());
        await model.LoadSettingsAsync();
        var window = new MainWindow(model);
        window.Show();
        await Until(() => window.CurrentPage is CoreStatePage { Phase: CorePhase.Failed });
        var page = (CoreStatePage)window.CurrentPage!;
        var first = page.TryAgainButton!;
        PairingFlowTests.Click(first);
        // Waiting for an enabled button that is not the first one shows the retry has finished and
        // the page was rebuilt.
        await Until(() => page.TryAgainButton is { IsEnabled: true } again && again != first);

        // The core appears where it was looked for, and the next try reaches Ready.
        File.CreateSymbolicLink(core, CoreDaemonTests.StandInCore());
        PairingFlowTests.Click(page.TryAgainButton!);
        // Settings appear only once a try reaches Ready and loads them.
        await Until(() => model.Settings != null);
        Assert.True(model.IsReady);
        window.Close();
    });

    [Fact]
    public void EachStartCommandChoosesItsFirstWindow()
    {
        Assert.Equal(StartupWindow.Show, FocusGate.AtStart("show", trayKeepsIt: true));
        Assert.Equal(StartupWindow.Settings, FocusGate.AtStart("settings", trayKeepsIt: false));
        // The tray matters only for background: with a tray no window opens, and without one a
        // window is shown once the core is ready.
        Assert.Equal(StartupWindow.None, FocusGate.AtStart("background", trayKeepsIt: true));
        Assert.Equal(StartupWindow.WhenReady, FocusGate.AtStart("background", trayKeepsIt: false));
    }
}
