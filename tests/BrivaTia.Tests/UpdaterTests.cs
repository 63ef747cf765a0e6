using System.Net;
using System.Net.Sockets;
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
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Origin = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            _listener.Prefixes.Add(Origin.AbsoluteUri);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body)) await context.Response.OutputStream.WriteAsync(body);
                    else context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task AManifestServedHereIsAvailableAndAnnouncedOnce()
    {
        var manifest = """{"version":"2.5.0.1","displayVersion":"2.5","download":"/beam/download","minimumKernel":"5.4","packages":[]}""";
        using var server = new LocalServer(new() { ["/beam/releases/linux-x64.json"] = System.Text.Encoding.UTF8.GetBytes(manifest) });
        var checker = new UpdateChecker(new HttpClient(), UpdateManifest.ServerAddress("linux-x64", server.Origin),
            UpdateManifest.Address("linux-x64", server.Origin), server.Origin);

        var check = await checker.CheckAsync(new Version(2, 4, 1), "6.1.0-18-amd64");

        Assert.Equal(UpdateStatus.Available, check.Status);
        Assert.Equal("2.5", check.Update!.DisplayVersion);
        Assert.Equal(new Uri(server.Origin, "/beam/download"), check.Update.Download);
        var now = DateTimeOffset.UtcNow;
        Assert.True(UpdateAnnouncement.ShouldAnnounce("2.5-1", false, null, null, true, now));
        Assert.False(UpdateAnnouncement.ShouldAnnounce("2.5-1", false, "2.5-1", null, true, now));
    }

    [Fact]
    public void ALinkOffTheOriginOrAKernelTooOldIsNotOffered()
    {
        var origin = new Uri("http://127.0.0.1:9/");
        Assert.Equal(UpdateStatus.Failed, UpdateManifest.Read("""{"version":"3.0","download":"https://elsewhere.invalid/x"}""", new(2, 0), null, origin).Status);
        Assert.Equal(UpdateStatus.UpToDate, UpdateManifest.Read("""{"version":"3.0","download":"/x","minimumKernel":"6.8"}""", new(2, 0), "6.1.0-18-amd64", origin).Status);
    }

    [Fact]
    public async Task ATamperedPackageFailsTheSignatureCheck()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var package = new byte[50_000];
        Random.Shared.NextBytes(package);
        var signature = key.SignData(package, HashAlgorithmName.SHA256);
        var tampered = (byte[])package.Clone();
        tampered[1234] ^= 1;
        using var server = new LocalServer(new() { ["/good.deb"] = package, ["/bad.deb"] = tampered });
        var downloader = new UpdateDownloader(new HttpClient(), key.ExportSubjectPublicKeyInfo());
        var folder = Directory.CreateTempSubdirectory().FullName;
        UpdatePackage At(string file) => new(PackageFormat.Deb, file, new Uri(server.Origin, file), signature);

        Assert.Equal(package, await File.ReadAllBytesAsync(await downloader.DownloadAsync(At("good.deb"), folder, null, default)));
        await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(At("bad.deb"), folder, null, default));
        Assert.False(File.Exists(Path.Combine(folder, "bad.deb")));
    }
}
