/*
 * Drives the pairing and guest flows through their windows over the fake service, and holds the
 * Ready, Click and Find helpers that other UI tests import. Ready gives each test a fresh
 * temporary preferences folder with the pairing service accepted, builds the model and only then
 * starts the service. The fake reacts to the code that is entered, and the repair case shows that
 * the code's tail picks the scripted outcome.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using BrivaTia.Guests;
using BrivaTia.Pairing;
using BrivaTia.ViewModels;
using static BrivaTia.Tests.FakeBeamServiceTests;

namespace BrivaTia.Tests;

public class PairingFlowTests
{
    internal static async Task<MainViewModel> Ready(FakeBeamService service)
    {
        Preferences.UseFolder(Directory.CreateTempSubdirectory().FullName);
        Preferences.Shared.PairingServiceAccepted = true;
        var model = new MainViewModel(service);
        // The model is built before the service starts, so it sees the start as it happens.
        await service.StartAsync();
        await model.LoadSettingsAsync();
        return model;
    }

    /// <summary>
    /// Raises the click event directly, so the button's handlers run without pointer input.
    /// </summary>
    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Returns the first logical descendant of that type that matches, and throws when none does.
    /// </summary>
    internal static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(match);

    [Fact]
    public Task ACodeEnteredPairsTheDevice() => UiThread.Run(async () =>
    {
        await using var service = Fast();
        var model = await Ready(service);
        var flow = new PairingFlow(model);
        flow.AddDevice(null);
        var window = flow.Current!;
        // Chooses entering a code on the add window's first step.
        Click(Find<Button>(window.Body!, b => b.Content as string == Strings.Get("add.code.enter")));
        await Until(() => window.Step == PairingStep.EnterCode);
        Find<TextBox>(window.Body!, _ => true).Text = "012345-ACD-EFH-JKL";
        // The last footer button goes on with the entered code.
        Click(window.FooterButtons[^1]);
        await Until(() => window.Step == PairingStep.Compare);
        // The third comparison button is pressed to confirm the match.
        Click(window.CompareButtons[2]);
        await Until(() => model.Devices.Trusted.Any(d => d.Name == "Mac mini"));
        await Until(() => window.Step == PairingStep.Done);
        window.Close();
    });

    [Fact]
    public async Task ARepairPairingDeclinedAtTheFirstComparisonAsksNoMore()
    {
        await using var service = new FakeBeamService(new FakeOptions { TimeScale = 0.1, IncomingPairingAfter = null, IncomingOfferAfter = null, SeedTransfers = false });
        await service.StartAsync();
        var asked = 0;
        // Only the first comparison is answered, with a no; any later one is counted but left
        // unanswered.
        service.PairingVerify += (_, v) => { if (Interlocked.Increment(ref asked) == 1) _ = service.ConfirmPairingAsync(v.PairingId, false); };
        // The ending RRR scripts a repair, which compares twice.
        var id = await service.PairWithCodeAsync("012345-ACD-EFH-RRR");
        await Until(() => service.GetPairing(id)?.Result is not null);
        // Waits a little after the result, so a second comparison, if one were asked, would have
        // been counted.
        await Task.Delay(300);
        Assert.Equal(1, asked);
        Assert.Equal(PairingState.Failed, service.GetPairing(id)!.State);
    }

    [Fact]
    public Task AnIncomingRequestApprovedAddsTheDevice() => UiThread.Run(async () =>
    {
        // Unlike Fast, incoming pairing keeps the fake's default timing, so a request arrives
        // while the add window is open.
        await using var service = new FakeBeamService(new FakeOptions { TimeScale = 0.01, IncomingOfferAfter = null, SeedTransfers = false });
        var model = await Ready(service);
        var flow = new PairingFlow(model);
        // An open add window keeps this computer findable, which is what the request comes to.
        flow.AddDevice(null);
        var window = flow.Current!;
        await Until(() => window.Step == PairingStep.Request);
        // The first footer button approves the incoming request.
        Click(window.FooterButtons[0]);
        await Until(() => window.Step == PairingStep.Compare);
        Click(window.CompareButtons[2]);
        await Until(() => model.Devices.Trusted.Any(d => d.Name == "Living Room PC"));
        window.Close();
    });

    [Fact]
    public Task AGuestSessionIsJoinedAndEnded() => UiThread.Run(async () =>
    {
        await using var service = Fast();
        var model = await Ready(service);
        var pairing = new PairingFlow(model);
        var guests = new GuestFlow(model);
        guests.JoinAsGuest(null);
        var window = guests.Current!;
        Find<TextBox>(window.Body!, b => AutomationProperties.GetAutomationId(b) == "joinField").Text = "012345-ACD-EFH-JKL";
        Click(window.FooterButtons[^1]);
        await Until(() => window.Step == GuestStep.Compare);
        // The third footer button confirms the comparison in the guest window.
        Click(window.FooterButtons[2]);
        await Until(() => window.Session?.State == GuestState.Ready);
        // A guest pairing is the guest window's alone.
        Assert.Null(pairing.Current);
        // Once the session is ready, the first footer button ends it.
        Click(window.FooterButtons[0]);
        await Until(() => window.Step == GuestStep.Ended);
        // Ending the session leaves the service with no guests.
        Assert.Empty(await service.ListGuestsAsync());
        window.Close();
    });
}
