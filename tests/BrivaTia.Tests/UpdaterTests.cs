/*
 * Tests the update path. LocalServer serves fixed bytes from a loopback port. One test launches
 * the real app on a display of its own, points its update origin at that server and waits for the
 * announced version in its update record. Another feeds manifests straight to UpdateManifest.Read.
 * The last checks that UpdateDownloader rejects a package whose bytes no longer match their
 * signature.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BrivaTia.Direct;
using BrivaTia.Foundation;

namespace BrivaTia.Tests;

public class UpdaterTests
{
    /// <summary>Serves the given paths on 127.0.0.1 at a port of its own; anything else is 404.</summary>
    sealed class LocalServer : IDisposable
    {
        readonly HttpListener _listener = new();
        public Uri Origin { get; }

        public LocalServer(Dictionary<string, byte[]> files)
        {
            // Binding to port 0 lets the system pick a free port, which is released and then
            // handed to the HttpListener as its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Origin = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            _listener.Prefixes.Add(Origin.AbsoluteUri);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                // The loop keeps serving until Dispose closes the listener.
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // Only an exact path match gets the body, with the default 200 status; any
                    // other path gets 404 and no body.
                    if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body)) await context.Response.OutputStream.WriteAsync(body);
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    [DllImport("libc")]
    static extern int kill(int pid, int signal);

    [Fact]
    public async Task AManifestServedHereIsAnnouncedByTheRunningApp()
    {
        var platform = "linux-" + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        var manifest = """{"version":"99.0.0.1","displayVersion":"99.0","download":"/beam/download","packages":[]}""";
        // The key follows the platform string, so on a 64-bit x86 machine the manifest is served
        // at /beam/releases/linux-x64.json.
        using var server = new LocalServer(new() { [$"/beam/releases/{platform}.json"] = System.Text.Encoding.UTF8.GetBytes(manifest) });
        // The app itself, since a test process never checks: on a display of its own, over the stand-in core,
        // with its update origin on the server above and its own folders.
        using var display = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp")
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // With -displayfd 1 the display server writes its chosen display number on stdout, which
        // is read below to set DISPLAY; stderr is drained as it arrives.
        display.BeginErrorReadLine();
        var home = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "BrivaTia")) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "--core", CoreDaemonTests.StandInCore(), "--data-dir", Path.Combine(home, "core"), "--ui-testing", home })
            start.ArgumentList.Add(argument);
        // Removing these variables turns the update check back on and keeps the app off the
        // caller's session bus.
        start.Environment.Remove("BELSAREL_NO_UPDATE_CHECK");
        start.Environment.Remove("DBUS_SESSION_BUS_ADDRESS");
        start.Environment["BELSAREL_UPDATE_ORIGIN"] = server.Origin.AbsoluteUri;
        start.Environment["BELSAREL_NO_INSTALL_COUNT"] = "1";
        // HOME and the three XDG folders all point into the temp directory, so the app's files
        // stay apart from the user's.
        start.Environment["HOME"] = home;
        foreach (var folder in new[] { "XDG_CONFIG_HOME", "XDG_CACHE_HOME", "XDG_DATA_HOME" })
            start.Environment[folder] = Path.Combine(home, folder);
        Process? app = null;
        try
        {
            // The display number is read before the app is launched, so the app starts only once
            // the display is up.
            start.Environment["DISPLAY"] = ":" + await display.StandardOutput.ReadLineAsync();
            app = Process.Start(start)!;
            app.BeginOutputReadLine();
            app.BeginErrorReadLine();
            // The first check comes a minute after launch; what the app announces, it records.
            var record = Path.Combine(home, "XDG_CONFIG_HOME", "BrivaTia", "updates.json");
            // The larger limit given to Until allows for the delay before that first check.
            await FakeBeamServiceTests.Until(() => UpdateRecord.Load(record).AnnouncedVersion == "99.0-1", 120);
        }
        finally
        {
            // The whole process tree is killed, which also takes down the core started through
            // --core.
            app?.Kill(entireProcessTree: true);
            app?.WaitForExit();
            app?.Dispose();
            // SIGTERM, so the display takes its socket and lock file with it.
            kill(display.Id, 15);
            display.WaitForExit();
        }
    }

    [Fact]
    public void ALinkOffTheOriginOrAKernelTooOldIsNotOffered()
    {
        var origin = new Uri("http://127.0.0.1:9/");
        // A download link off the origin makes the read fail. In the second case, a minimum kernel
        // of 6.8 is newer than the running 6.1, so the result is UpToDate and nothing is offered.
        Assert.Equal(UpdateStatus.Failed, UpdateManifest.Read("""{"version":"3.0","download":"https://elsewhere.invalid/x"}""", new(2, 0), null, origin).Status);
        Assert.Equal(UpdateStatus.UpToDate, UpdateManifest.Read("""{"version":"3.0","download":"/x","minimumKernel":"6.8"}""", new(2, 0), "6.1.0-18-amd64", origin).Status);
    }

    [Fact]
    public async Task ATamperedPackageFailsTheSignatureCheck()
    {
        // The package is signed with a fresh P-256 key, and the downloader is given only its
        // public key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var package = new byte[50_000];
        Random.Shared.NextBytes(package);
        var signature = key.SignData(package, HashAlgorithmName.SHA256);
        var tampered = (byte[])package.Clone();
        // Flipping the low bit of one byte keeps the length the same, so only the signature check
        // can catch the change.
        tampered[1234] ^= 1;
        using var server = new LocalServer(new() { ["/good.deb"] = package, ["/bad.deb"] = tampered });
        var downloader = new UpdateDownloader(new HttpClient(), key.ExportSubjectPublicKeyInfo());
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Both packages carry the signature made over the untouched bytes.
        UpdatePackage At(string file) => new(PackageFormat.Deb, file, new Uri(server.Origin, file), signature);

        Assert.Equal(package, await File.ReadAllBytesAsync(await downloader.DownloadAsync(At("good.deb"), folder, null, default)));
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(At("bad.deb"), folder, null, default));
        // A rejected download must leave no file behind in the target folder.
        Assert.False(File.Exists(Path.Combine(folder, "bad.deb")));
    }
}
