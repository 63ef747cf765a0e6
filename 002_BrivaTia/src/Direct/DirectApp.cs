using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using BrivaTia.Foundation;

namespace BrivaTia.Direct;

/// <summary>
/// What the direct-download build adds to the app: the updater and the idea board. The feed and
/// its rules are 003's (<see cref="ReleaseFeed"/>, <see cref="UpdateNotifier"/>); the dialogs are here.
/// </summary>
public static class DirectApp
{
    /// <summary>The updater, once <see cref="Start"/> has run.</summary>
    public static Updates? Updates { get; private set; }

    /// <summary>Starts the updater: checks in the background while the preference allows, or
    /// (<paramref name="autoInstallNow"/>, <c>--install-update-now</c>) checks soon and installs without asking.</summary>
    /// <param name="isBusy">While true, a notice waits: the person is in the middle of something.</param>
    public static void Start(Func<bool> isBusy, bool autoInstallNow = false)
    {
        if (Updates is not null) return;
        Updates = new Updates(isBusy, autoInstallNow);
        if (ReleaseFeed.ChecksHere) Updates.Run();
    }

    public static void Stop() => Updates?.Stop();

    /// <summary>Opens the idea board's new-idea form in the interface language, carrying this install's id.</summary>
    public static void SuggestFeature()
    {
        var preferences = Preferences.Shared;
        preferences.InstallId ??= Guid.NewGuid().ToString("N");
        Website.Open(WebIdea.Address(WebIdea.App, Website.Folder(CultureInfo.CurrentUICulture) ?? "en", preferences.InstallId).AbsoluteUri);
    }
}

/// <summary>
/// The updater: a check a day (the first a minute after start), a notice once per release (a
/// critical one daily), and installing by running the release's installer, which quits this copy.
/// What it saw is kept in the preferences (AvailableUpdate, AnnouncedUpdate, CriticalUpdateAlert, LastUpdateCheck).
/// </summary>
public sealed class Updates
{
    private static readonly HttpClient CheckHttp = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly HttpClient DownloadHttp = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly ReleaseFeed _check = new(CheckHttp, ReleaseFeed.DefaultAddress);
    private readonly ReleaseFeed _download = new(DownloadHttp, ReleaseFeed.DefaultAddress);
    private readonly CancellationTokenSource _stop = new();
    private readonly Func<bool> _isBusy;
    private readonly bool _installNow;
    private bool _checkedSinceLaunch, _asking, _installing;

    internal Updates(Func<bool> isBusy, bool installNow) => (_isBusy, _installNow) = (isBusy, installNow);

    public static Version Current { get; } = ReleaseFeed.Normalize(typeof(Updates).Assembly.GetName().Version ?? new Version(1, 0));

    /// <summary>Something the updater knows changed: the settings section redraws.</summary>
    public event Action? Changed;

    /// <summary>The release a check found and this copy is older than, if any.</summary>
    public Release? Available =>
        Preferences.Shared.AvailableUpdate is { Manifest: var manifest }
        && ReleaseFeed.Read(manifest, Current) is { Status: UpdateStatus.Available, Release: { } release } ? release : null;

    /// <summary>The background loop, on the UI thread: hourly, it checks when a day has passed.</summary>
    internal async void Run()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(_installNow ? 5 : 60), _stop.Token);
            while (!_stop.IsCancellationRequested)
            {
                var preferences = Preferences.Shared;
                var now = DateTimeOffset.UtcNow;
                // A pass that fails is left for the next hour; only Stop ends the loop.
                try
                {
                    if (preferences.CheckForUpdates || _installNow)
                    {
                        if (!_checkedSinceLaunch || preferences.LastUpdateCheck is not { } last || now - last >= TimeSpan.FromDays(1) || now < last)
                            await CheckAsync(announce: true);
                        else if (Available is { Critical: true } critical && ShouldAnnounce(critical))
                            await AnnounceAsync(critical);
                    }
                }
                catch (Exception error) when (error is not OperationCanceledException) { ErrorLog.Note("update_check_failed", error.GetType().Name); }
                await Task.Delay(TimeSpan.FromHours(1), _stop.Token);
            }
        }
        catch (OperationCanceledException) { }
    }

    internal void Stop() => _stop.Cancel();

    /// <summary>Checks now; a found release is kept, announced (when asked) or installed (<c>--install-update-now</c>).</summary>
    public async Task<ReleaseCheck> CheckAsync(bool announce)
    {
        ReleaseCheck check;
        try { check = await _check.CheckAsync(Current, _stop.Token); }
        catch (Exception e) when (e is not OperationCanceledException) { check = new(UpdateStatus.Failed); }
        // Offline and failed checks leave everything as it was, so the next hour tries again.
        if (check.Status is not (UpdateStatus.UpToDate or UpdateStatus.Available)) return check;
        var preferences = Preferences.Shared;
        preferences.LastUpdateCheck = DateTimeOffset.UtcNow;
        _checkedSinceLaunch = true;
        preferences.AvailableUpdate = check is { Release: { } found, Manifest: { } manifest }
            ? new StoredUpdate(found.DisplayVersion, manifest) : null;
        Changed?.Invoke();
        if (check.Release is { } release)
        {
            if (_installNow) await InstallAsync(release);
            else if (announce && ShouldAnnounce(release)) await AnnounceAsync(release);
        }
        return check;
    }

    private static bool ShouldAnnounce(Release release) => UpdateNotifier.ShouldAnnounce(
        release, Preferences.Shared.AnnouncedUpdate, Preferences.Shared.CriticalUpdateAlert, DateTimeOffset.UtcNow);

    private async Task AnnounceAsync(Release release)
    {
        while (_isBusy() || WindowClosing.Quitting) await Task.Delay(TimeSpan.FromSeconds(30), _stop.Token);
        if (Available?.Version == release.Version && Preferences.Shared.CheckForUpdates) Show();
    }

    /// <summary>Asks about the available release: install, read what's new, or later.</summary>
    public async void Show()
    {
        if (Available is not { } release || _asking || _installing) return;
        var preferences = Preferences.Shared;
        var key = UpdateNotifier.Key(release);
        preferences.AnnouncedUpdate = key;
        if (release.Critical) preferences.CriticalUpdateAlert = new UpdateAlert(key, DateTimeOffset.UtcNow);
        _asking = true;
        MessageBoxResult choice;
        try
        {
            choice = MessageDialog.Ask(Main.MainWindow.Current, T.Format("update.available", release.DisplayVersion),
                T.Format("update.text", AppInfo.Version), release.Critical ? MessageBoxImage.Warning : MessageBoxImage.Information,
                MessageBoxResult.Cancel,
                (T.Get("update.install"), MessageBoxResult.OK), (T.Get("about.whatsNew"), MessageBoxResult.No),
                (T.Get("update.later"), MessageBoxResult.Cancel));
        }
        finally { _asking = false; }
        if (choice == MessageBoxResult.OK) await InstallAsync(release);
        else if (choice == MessageBoxResult.No) Website.Open(release.Notes.AbsoluteUri);
    }

    /// <summary>From the menus: offers a known release, or checks and says what it found.</summary>
    public async void CheckFromMenu()
    {
        if (Available is not null) { Show(); return; }
        var check = await CheckAsync(announce: false);
        if (check.Status == UpdateStatus.Available) { Show(); return; }
        MessageDialog.Show(Main.MainWindow.Current,
            check.Status switch
            {
                UpdateStatus.UpToDate => T.Format("update.upToDate", AppInfo.Version),
                UpdateStatus.Offline => T.Get("update.failed.offline"),
                _ => T.Get("update.failed.check"),
            }, "BrivaTia", icon: check.Status == UpdateStatus.UpToDate ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Downloads the installer (checked against its hash) with a progress window, starts it and
    /// quits; a release without an installer opens its download page instead.
    /// </summary>
    public async Task InstallAsync(Release release)
    {
        if (_installing) return;
        if (release.Installer is null) { Website.Open(release.Download.AbsoluteUri); return; }
        _installing = true;
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        var bar = new ProgressBar { Maximum = 1, Height = 4, Foreground = Palette.Amber, Margin = new Thickness(0, 12, 0, 16) };
        var stop = new Button { Content = T.Get("common.cancel"), MinWidth = 96, HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        var window = new Window
        {
            Title = "BrivaTia", Width = 380, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Children = { new TextBlock { Text = T.Format("update.downloading", release.DisplayVersion), TextWrapping = TextWrapping.Wrap }, bar, stop },
            },
        };
        window.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        stop.Click += (_, _) => cancel.Cancel();
        window.Closed += (_, _) => cancel.Cancel();
        window.Present();
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "BrivaTia-Update");
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch { }
            var path = await _download.DownloadAsync(release, folder, new Progress<double>(p => bar.Value = p), cancel.Token);
            window.CloseSafely();
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            // The installer replaces the files; it asks a copy still running to leave with --quit.
            App.Quit();
        }
        catch (OperationCanceledException) { window.CloseSafely(); }
        catch (Exception error)
        {
            window.CloseSafely();
            ErrorLog.Note("update_install_failed", error.GetType().Name);
            if (MessageDialog.Ask(Main.MainWindow.Current, T.Get("update.failed.install"), error.Message, MessageBoxImage.Warning,
                    MessageBoxResult.Cancel, (T.Get("update.download"), MessageBoxResult.OK), (T.Get("common.cancel"), MessageBoxResult.Cancel))
                == MessageBoxResult.OK)
                Website.Open(release.Download.AbsoluteUri);
        }
        finally { _installing = false; }
    }

    /// <summary>The Updates rows of Settings: what is known, Check now / Install, and the automatic-check switch.</summary>
    public IEnumerable<UIElement> SettingsSection()
    {
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var check = new Button { Content = T.Get("menu.checkUpdates"), Margin = new Thickness(12, 0, 0, 0) }.Id("Settings.CheckUpdates");
        var install = new Button { Content = T.Get("update.install"), Margin = new Thickness(8, 0, 0, 0) }.Id("Settings.InstallUpdate");
        install.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        void Refresh()
        {
            var known = Available;
            status.Text = known is null ? $"BrivaTia {AppInfo.Version}" : T.Format("update.available", known.DisplayVersion);
            install.Visibility = known is null ? Visibility.Collapsed : Visibility.Visible;
        }
        Refresh();
        Changed += Refresh;
        status.Unloaded += (_, _) => Changed -= Refresh;
        status.Loaded += (_, _) => { Changed -= Refresh; Changed += Refresh; Refresh(); };
        install.Click += (_, _) => Show();
        check.Click += async (_, _) =>
        {
            check.IsEnabled = false;
            try
            {
                var result = await CheckAsync(announce: false);
                if (result.Status is UpdateStatus.Offline or UpdateStatus.Failed)
                    status.Text = T.Get(result.Status == UpdateStatus.Offline ? "update.failed.offline" : "update.failed.check");
                else Refresh();
                if (result.Status == UpdateStatus.Available) Show();
            }
            finally { check.IsEnabled = true; }
        };
        var row = new DockPanel();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { install, check } };
        DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(buttons);
        row.Children.Add(status);

        var automatic = new CheckBox { Content = T.Get("settings.updates.auto"), IsChecked = Preferences.Shared.CheckForUpdates,
            Margin = new Thickness(0, 12, 0, 0) }.Id("Settings.CheckAutomatically");
        automatic.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        automatic.Click += (_, _) => Preferences.Shared.CheckForUpdates = automatic.IsChecked == true;
        return [row, automatic];
    }
}
