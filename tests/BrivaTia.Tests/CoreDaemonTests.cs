/*
 * Runs the app's real service setup, BeamServices.ForApp over the Linux host, against the core
 * built under the solution's stubs folder. One test starts it, checks that a device name survives
 * a restart and that stopping ends the core's process; the other points at a path with no core and
 * expects CoreMissing from the start call, the state and the recorded error.
 */
using System.Diagnostics;
using BrivaTia.Client;
using BrivaTia.LinuxHost;

namespace BrivaTia.Tests;

/// <summary>The daemon path as the Linux app takes it: BeamServices.ForApp over LinuxDaemonHost, with the stand-in core.</summary>
public class CoreDaemonTests
{
    /// <summary>
    /// Walks up from the test output folder to the one holding BrivaTia.sln, then takes the build
    /// configuration from the name of the output folder's parent: an output of bin/Debug/net10.0/
    /// is trimmed to bin/Debug/net10.0, whose parent gives Debug.
    /// </summary>
    internal static string StandInCore()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "BrivaTia.sln"))) dir = dir.Parent!;
        var config = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        return Path.Combine(dir.FullName, "stubs", "beam-cored", "bin", config, "net10.0", "beam-cored");
    }

    [Fact]
    public async Task TheCoreStartsKeepsItsSettingsAcrossARestartAndStops()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        var service = BeamServices.ForApp(["--core", StandInCore(), "--data-dir", data]);
        await service.StartAsync();
        Assert.Equal(CoreState.Ready, service.State);

        await service.UpdateSettingsAsync(new SettingsChange { DeviceName = "Lab bench" });
        Assert.Equal("Lab bench", (await service.GetStatusAsync()).DeviceName);
        await service.RestartAsync();
        Assert.Equal(CoreState.Ready, service.State);
        Assert.Equal("Lab bench", (await service.GetStatusAsync()).DeviceName);

        // The process id is read before stopping, because afterwards the process is expected to be
        // gone.
        var pid = service.Client.ProcessId!.Value;
        await service.StopAsync();
        // GetProcessById throws ArgumentException when no process has that id.
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
        await service.DisposeAsync();
    }

    [Fact]
    public async Task ACoreThatIsNotThereFailsWithCoreMissing()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        await using var service = BeamServices.ForApp(["--core", Path.Combine(data, "no-core"), "--data-dir", data]);
        var e = await Assert.ThrowsAsync<BeamException>(() => service.StartAsync());
        Assert.Equal(ErrorCodes.CoreMissing, e.Code);
        Assert.Equal(CoreState.Failed, service.State);
        Assert.Equal(ErrorCodes.CoreMissing, service.CoreError?.Code);
    }
}
