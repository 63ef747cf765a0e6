/*
 * Drives the settings pages over the fake beam service without a window. Open starts the service,
 * builds a MainViewModel, loads its settings and waits until the model is ready, then opens a
 * SettingsHost on one section. Find and Click reach controls by automation id in the host's
 * logical tree. Each test acts through a control, then checks the effect on the service, the model
 * or files on disk. Where a change must show again, the test reopens the pages. Confirmation
 * prompts are answered through Ask's test hooks, which every test resets in a finally block so no
 * stale answer reaches a later test.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BelsaRel.SettingsKit;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Platform;
using BrivaTia.ViewModels;
using BrivaTia.Views;

namespace BrivaTia.Tests;

public class SettingsPagesTests
{
    /// <summary>A ready model over the service, its settings loaded, and the settings opened on one section.</summary>
    static async Task<(MainViewModel Model, SettingsHost Host)> Open(IBeamService service, string section)
    {
        await service.StartAsync();
        var model = new MainViewModel(service);
        await model.LoadSettingsAsync();
        // Readiness is polled separately after loading settings, so pages are only ever built from
        // a ready model.
        await FakeBeamServiceTests.Until(() => model.IsReady);
        var host = new SettingsHost(new Panel());
        // Pages come from a fresh SettingsPages config each time, which the tests reuse to rebuild
        // a section from stored state.
        host.Open(new SettingsPages(model).Config(), section, null);
        return (model, host);
    }

    static T Find<T>(Control root, string id) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == id);

    /// <summary>
    /// Raising Click directly runs the button's handler with no pointer input and no visible
    /// window.
    /// </summary>
    static void Click(Control root, string id) => Find<Button>(root, id).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [Fact]
    public Task ANameTypedOnTheGeneralPageIsStoredShownAgainAndNamesThisComputer() => UiThread.Run(async () =>
    {
        await using var service = FakeBeamServiceTests.Fast();
        var (model, host) = await Open(service, "general");
        var box = Find<TextBox>(host, "computerName");
        // The surrounding spaces are deliberate: the test expects the name to be trimmed to
        // "Studio Desk" both in storage and on screen.
        box.Text = "  Studio Desk ";
        box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await FakeBeamServiceTests.Until(() => model.Devices.ThisComputer.Name == "Studio Desk");
        Assert.Equal("Studio Desk", (await service.GetSettingsAsync()).DeviceName);
        // Reopening the section builds a new page, so the box's text must come from stored
        // settings and not from the control edited above.
        host.Open(new SettingsPages(model).Config(), "general", null);
        Assert.Equal("Studio Desk", Find<TextBox>(host, "computerName").Text);
    });

    [Fact]
    public Task OpenAtLoginWritesAnAutostartEntryThatStartsInTheBackground() => UiThread.Run(async () =>
    {
        // A fresh folder becomes XDG_CONFIG_HOME, so the autostart entry lands there and not in
        // the real config. The old value is restored and the folder is deleted in finally.
        var config = Path.Combine(Path.GetTempPath(), "brivatia-autostart-" + Guid.NewGuid().ToString("N"));
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            await using var service = FakeBeamServiceTests.Fast();
            var (model, host) = await Open(service, "general");
            Find<ToggleSwitch>(host, "openAtLogin").IsChecked = true;
            // The file is read straight after the toggle changes, with no wait, so the entry must
            // be written synchronously on that change.
            var entry = File.ReadAllText(Path.Combine(config, "autostart", AppInfo.Id + ".desktop"));
            // The Exec line quotes the executable path and adds --background, so a start at login
            // runs in the background.
            Assert.Contains("Exec=\"" + AppInfo.ExecutablePath + "\" --background\n", entry);
            host.Open(new SettingsPages(model).Config(), "general", null);
            var again = Find<ToggleSwitch>(host, "openAtLogin");
            Assert.True(again.IsChecked);
            again.IsChecked = false;
            // Turning the toggle off must remove the entry again, as Autostart.IsEnabled reports.
            Assert.False(Autostart.IsEnabled);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
            if (Directory.Exists(config)) Directory.Delete(config, true);
        }
    });

    [Fact]
    public Task RemovingAllDevicesOnceConfirmedLeavesNoTrustedDevice() => UiThread.Run(async () =>
    {
        await using var service = FakeBeamServiceTests.Fast();
        var (_, host) = await Open(service, "privacy");
        // ForTests answers yes to the confirmation, so the removal proceeds without showing a
        // dialog.
        Ask.ForTests = _ => true;
        try { Click(host, "removeAll"); }
        finally { Ask.ForTests = null; }
        // Removal completes asynchronously, so the service's device list is polled until it is
        // empty.
        await FakeBeamServiceTests.Until(() => service.Devices.Count == 0);
    });

    [Fact]
    public Task ResettingTheIdentityKeepingDevicesGivesANewFingerprintAndKeepsThem() => UiThread.Run(async () =>
    {
        await using var service = FakeBeamServiceTests.Fast();
        var (_, host) = await Open(service, "privacy");
        // The fingerprint and device count are captured before the reset so both can be compared
        // afterwards.
        var (fingerprint, devices) = (service.Status!.Fingerprint, service.Devices.Count);
        Ask.ChoiceForTests = _ => MessageBoxResult.Yes;
        try { Click(host, "resetIdentity"); }
        finally { Ask.ChoiceForTests = null; }
        // The test waits both for a new fingerprint and for the Ready state, so the device count
        // is only read once the reset has finished.
        await FakeBeamServiceTests.Until(() => service.Status!.Fingerprint != fingerprint && service.State == CoreState.Ready);
        Assert.Equal(devices, service.Devices.Count);
    });

    [Fact]
    public Task ClearingTheHistoryOnceConfirmedEmptiesIt() => UiThread.Run(async () =>
    {
        // No incoming pairing or offer is scheduled, so nothing can be added to the history while
        // the test waits for it to empty.
        await using var service = new FakeBeamService(new FakeOptions { TimeScale = 0.01, IncomingPairingAfter = null, IncomingOfferAfter = null });
        var (_, host) = await Open(service, "privacy");
        // The fake starts with some history, so an empty list later shows that the clear took
        // effect.
        Assert.NotEmpty(await service.ListHistoryAsync());
        Ask.ForTests = _ => true;
        try { Click(host, "clearHistory"); }
        finally { Ask.ForTests = null; }
        await FakeBeamServiceTests.Until(() => service.ListHistoryAsync().Result.Count == 0);
    });

    [Fact]
    public Task ShowSettingsOpensTheSettingsOnTheSharedMainWindow() => UiThread.Run(async () =>
    {
        await using var service = FakeBeamServiceTests.Fast();
        using var model = new MainViewModel(service);
        MainWindow.ShowSettings(model, "network");
        var window = MainWindow.Shared!;
        try { Assert.Equal("network", window.SettingsHost.View?.Section); }
        finally { window.Close(); }
    });
}
