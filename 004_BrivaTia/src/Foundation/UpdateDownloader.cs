using System.Net.Http;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using BrivaTia.Client.Resources;

namespace BrivaTia.Foundation;

/// <summary>The key update packages are signed with (ECDSA P-256, SubjectPublicKeyInfo).</summary>
public static class UpdateSignature
{
    /// <summary>A placeholder: the maker's key is not part of this source, and no private key exists for this one, so no package verifies.</summary>
    public static byte[] PublicKey { get; } = Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAERzAif9MAUjmPhM+jD1WRq1OkFD2eimDQiObXQkqfIgnGVhGTW7FGXhZvshRfIELoIVWtz5TBvM7CkFFT47lvXA==");
}

/// <summary>Fetches a release's package and keeps it only when its signature holds against the key.</summary>
public sealed class UpdateDownloader(HttpClient http, byte[] publicKey)
{
    /// <summary>The downloaded file's path; throws <see cref="InvalidDataException"/> for a package the key did not sign.</summary>
    public async Task<string> DownloadAsync(UpdatePackage package, string folder, IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(package.File));
        await BrivaTia.Direct.ReleaseFeed.FetchAsync(http, package.Address, path, progress, ct);
        bool valid;
        using (var key = ECDsa.Create())
        await using (var file = File.OpenRead(path))
        {
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            valid = key.VerifyData(file, package.Signature, HashAlgorithmName.SHA256);
        }
        if (valid) return path;
        File.Delete(path);
        throw new InvalidDataException($"{package.File} is not signed by the maker's key");
    }
}

/// <summary>The download's progress, then the install's; closing it during the download cancels.</summary>
sealed class UpdateProgressWindow : Window
{
    readonly Action _cancel;
    readonly TextBlock _text = new() { Text = UpdateText.Get("Downloading"), MinWidth = 320 };
    readonly ProgressBar _bar = new() { Minimum = 0, Maximum = 1, Height = 4, Margin = new Thickness(0, 12, 0, 16) };
    readonly Button _stop = new() { Content = Strings.Get("common.cancel"), MinWidth = 96, HorizontalAlignment = HorizontalAlignment.Right };
    bool _installing;
    bool _quiet;

    public UpdateProgressWindow(Action cancel)
    {
        _cancel = cancel;
        Title = "BrivaTia";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _stop.Click += (_, _) => Close();
        Content = new StackPanel { Margin = new Thickness(24), Children = { _text, _bar, _stop } };
        // The install itself can't be stopped halfway, so the window stays until it ends.
        Closing += (_, e) => { if (_installing && !_quiet) e.Cancel = true; };
        Closed += (_, _) => { if (!_quiet) _cancel(); };
    }

    public void ShowDownloading(double fraction)
    {
        _bar.IsIndeterminate = false;
        _bar.Value = fraction;
    }

    public void ShowInstalling()
    {
        _installing = true;
        _text.Text = UpdateText.Get("Installing");
        _bar.IsIndeterminate = true;
        _stop.IsEnabled = false;
    }

    /// <summary>Closes without counting as a cancel.</summary>
    public void CloseQuietly()
    {
        _quiet = true;
        Close();
    }

    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}
