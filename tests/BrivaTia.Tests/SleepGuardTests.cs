/*
 * Checks that SleepGuard takes exactly one sleep hold while a transfer runs on the fake service
 * and gives it back once the transfer is final. The inhibitor only counts the holds taken and
 * disposed.
 */
using BrivaTia.Client;
using BrivaTia.Platform;

namespace BrivaTia.Tests;

public class SleepGuardTests
{
    /// <summary>Counts the holds taken and given back.</summary>
    sealed class Inhibitor : ISleepInhibitor
    {
        public int Taken, Released;

        public Task<IDisposable> HoldAsync(string who, string why)
        {
            // Interlocked, because holds may be taken and released on threads other than the
            // test's.
            Interlocked.Increment(ref Taken);
            return Task.FromResult<IDisposable>(new Hold(this));
        }

        sealed class Hold(Inhibitor owner) : IDisposable
        {
            public void Dispose() => Interlocked.Increment(ref owner.Released);
        }
    }

    [Fact]
    public async Task HoldsWhileATransferRunsAndLetsGoAfter()
    {
        await using var service = FakeBeamServiceTests.Fast();
        await service.StartAsync();
        var inhibitor = new Inhibitor();
        using var guard = new SleepGuard(service, inhibitor, () => true, TimeSpan.FromMilliseconds(50));
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "big.bin");
        // Twenty million zero bytes keep the send running long enough for the guard to take its
        // hold.
        await File.WriteAllBytesAsync(file, new byte[20_000_000]);

        var sent = await service.SendToAsync([service.Devices[0].DeviceId], [file]);

        await FakeBeamServiceTests.Until(() => inhibitor.Taken == 1);
        await FakeBeamServiceTests.Until(() => service.Transfers.Any(t => t.TransferId == sent.TransferId && t.IsFinal) && !guard.IsHeld);
        // Settled is awaited so that no late hold or release changes the counts after they are
        // read.
        await guard.Settled;
        Assert.Equal(1, inhibitor.Taken);
        Assert.Equal(1, inhibitor.Released);
    }
}
