/*
 * Holds Fast and Until, the helpers other tests import statically, and checks how the fake reads
 * back settings changes.
 */
using BrivaTia.Client;

namespace BrivaTia.Tests;

public class FakeBeamServiceTests
{
    /// <summary>
    /// Runs the fake at a hundredth of its delays, with no unprompted pairing or offers and no
    /// seeded transfers, so tests see only what they cause themselves.
    /// </summary>
    internal static FakeBeamService Fast() => new(new FakeOptions
    {
        TimeScale = 0.01, IncomingPairingAfter = null, IncomingOfferAfter = null, SeedTransfers = false,
    });

    /// <summary>
    /// Checks the condition before each 20 ms wait and fails with "timed out" once the deadline has
    /// passed.
    /// </summary>
    internal static async Task Until(Func<bool> done, int seconds = 20)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(20))
            Assert.True(DateTime.UtcNow < end, "timed out");
    }

    [Fact]
    public async Task ASettingsChangeIsReadBack()
    {
        await using IBeamService service = Fast();
        await service.StartAsync();
        await service.UpdateSettingsAsync(new SettingsChange { DeviceName = "  Study PC ", ApprovalWindowSecs = 5 });
        var settings = await service.GetSettingsAsync();
        Assert.Equal("Study PC", settings.DeviceName);
        // A window of 5 is read back as 15, and the name comes back trimmed.
        Assert.Equal(15, settings.ApprovalWindowSecs);
        Assert.Equal("Study PC", (await service.GetStatusAsync()).DeviceName);
        // A port above 65535 is refused with a BeamException.
        await Assert.ThrowsAsync<BeamException>(() => service.UpdateSettingsAsync(new SettingsChange { ListenPort = 70000 }));
    }
}
