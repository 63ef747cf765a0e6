/*
 * Checks that the install counter sends exactly one request for the Linux app while its switch is
 * on, and stores today's UTC date as the day it counted.
 */
using BrivaTia.Direct;
using BrivaTia.Foundation;

namespace BrivaTia.Tests;

public class InstallCountTests
{
    sealed class TestTransport : IInstallCountTransport
    {
        /// <summary>
        /// Guarded by a lock, since a send may come from another thread than the test's.
        /// </summary>
        public readonly List<InstallCountRequest> Sent = [];

        public Task<bool> SendAsync(InstallCountRequest request, CancellationToken ct)
        {
            lock (Sent) Sent.Add(request);
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task TheLinuxAppIsCountedOnceADayWhileTheSwitchIsOn()
    {
        var transport = new TestTransport();
        var saved = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        string? day = null;
        // The switch always reads on, the stored day starts empty, and each save records the day
        // and releases the test's wait.
        using var counter = new InstallCounter(transport, AppInstallCount.Request, () => true, () => day,
            today => { day = today; saved.TrySetResult(today); });

        counter.Start();
        await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Toggling the switch after the day is saved must not bring a second request on the same
        // day.
        counter.SwitchChanged();

        var request = Assert.Single(transport.Sent);
        Assert.Equal((AppInstallCount.Id, "beam", "linux", AppInfo.Version), (request.Id, request.Product, request.Platform, request.Version));
        // The stored day is the UTC date in yyyy-MM-dd form.
        Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), day);
    }
}
