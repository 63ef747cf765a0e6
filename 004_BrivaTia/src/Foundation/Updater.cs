/*
 * Checks an update server in the background, keeps the latest release manifest in a record in the
 * settings folder, and decides when to put a three-button prompt in front of the user. Start
 * builds the one shared instance and, unless checks are off for this process, starts an hourly
 * loop that waits first and then checks once per session and once a day. CheckAsync saves the
 * record and raises Changed on the UI thread. Show, the tray menu and the settings row all read
 * the cached release through Available, so they agree on what is known. Install shows a progress
 * window, downloads the package, runs the package manager off the UI thread, and then either
 * restarts the app or offers the download page. UpdateDialog is the window every prompt uses, and
 * it reports the pressed button by its index.
 */
using System.Diagnostics;
using System.Net.Http;
using Avalonia;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BrivaTia.Client.Resources;
using BrivaTia.Direct;

namespace BrivaTia.Foundation;

/// <summary>The update prompt for Linux: three buttons, offered when a release
/// appears, and the calls the tray menu and the settings tab use.</summary>
public sealed partial class Updater
{
    /// <summary>
    /// Set once by Start. Later Start calls return this same instance and ignore their own options.
    /// </summary>
    public static Updater? Shared { get; private set; }

    /// A test process must never check.
    public static bool ChecksHere
    {
        get
        {
            // Any non-empty value other than "0" turns checks off. "1" or "true" disables them,
            // while "0" or an unset variable leaves them on.
            var environment = Environment.GetEnvironmentVariable("BELSAREL_NO_UPDATE_CHECK");
            if (!string.IsNullOrEmpty(environment) && environment != "0") return false;
            // The assembly scan runs on every read, so assemblies loaded after startup still
            // count. Prefixes "xunit" and "testhost" match in any case, and "Avalonia.Headless"
            // must match in exact case.
            return !AppDomain.CurrentDomain.GetAssemblies().Any(a =>
            {
                var name = a.GetName().Name;
                return name is not null
                    && (name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Avalonia.Headless", StringComparison.Ordinal));
            });
        }
    }

    /// <summary>
    /// Falls back to 1.0 when the assembly carries no version, then normalizes it so it compares
    /// like the versions in manifests.
    /// </summary>
    public static Version CurrentVersion { get; } =
        UpdateManifest.Normalize(typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0));

    /// <summary>
    /// Downloads have no client timeout, so a large package is not cut off partway. They end only
    /// when finished, when they fail, or when the progress window's token is cancelled.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    private static readonly byte[] PublicKey = UpdateSignature.PublicKey;

    private readonly UpdaterOptions _options;
    /// <summary>
    /// The checker gets its own client with a 30-second timeout, kept apart from the download
    /// client above.
    /// </summary>
    private readonly Foundation.UpdateChecker _checker;
    private readonly string _recordPath = Path.Combine(AppInfo.SettingsFolder, "updates.json");
    private readonly UpdateRecord _record;
    /// <summary>
    /// Package detection runs at most once, on the first read of Installed. Install reads Installed
    /// through Task.Run so this work stays off the UI thread.
    /// </summary>
    private readonly Lazy<InstalledPackage?> _installed;
    /// <summary>
    /// Becomes true only after a check ends as UpToDate or Available. While a check keeps failing,
    /// it stays false, so the loop retries the next hour.
    /// </summary>
    private bool _checkedSinceLaunch;
    /// <summary>
    /// At most one prompt and one progress window exist at a time. Show and Install bring an
    /// existing one forward instead of opening another.
    /// </summary>
    private UpdateDialog? _notice;
    private UpdateProgressWindow? _progress;
    /// <summary>Where the update server is; BELSAREL_UPDATE_ORIGIN points a run at another, such as one on this machine.</summary>
    internal static readonly Uri? Origin = Environment.GetEnvironmentVariable("BELSAREL_UPDATE_ORIGIN") is { Length: > 0 } origin ? new Uri(origin) : null;
    private static readonly string Elevate = "pkexec";

    /// <summary>
    /// False here, so the loop first waits 60 seconds and nothing installs without the prompt. When
    /// true, CheckAsync installs at once, and the loop checks even if automatic checks are off.
    /// </summary>
    private static readonly bool InstallsAtOnce = false;

    private Updater(UpdaterOptions options)
    {
        _options = options;
        // The server and manifest addresses come from the platform and the optional Origin
        // override.
        _checker = new UpdateChecker(
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
            UpdateManifest.ServerAddress(options.Platform, Origin),
            UpdateManifest.Address(options.Platform, Origin), Origin);
        _record = UpdateRecord.Load(_recordPath);
        _installed = new Lazy<InstalledPackage?>(() =>
        {
            string? release = null;
            // If /etc/os-release is missing or unreadable, release stays null and detection still
            // runs.
            try { release = File.ReadAllText("/etc/os-release"); } catch { }
            return PackageDetection.Detect(options.Package, Environment.ProcessPath, release, PackageDetection.Run);
        });
    }

    public static Updater Start(UpdaterOptions options, bool automatic = true)
    {
        if (Shared is not null) return Shared;
        Shared = new Updater(options);
        // Run is async void, so Start returns as soon as Run reaches its first delay.
        if (ChecksHere && automatic) Shared.Run(CancellationToken.None);
        return Shared;
    }

    /// Something this notices has changed: the settings tab redraws.
    public event Action? Changed;

    public InstalledPackage? Installed => _installed.Value;

    public UpdateInfo? Available
    {
        get
        {
            // The cached manifest is read again against the running version on every call. After
            // an upgrade the same manifest no longer yields Available, and this returns null for
            // any status other than Available.
            var cached = _record.AvailableManifest;
            if (cached is null) return null;
            var check = UpdateManifest.Read(cached, CurrentVersion, PackageDetection.KernelVersion(), Origin);
            return check is { Status: UpdateStatus.Available, Update: { } update } ? update : null;
        }
    }

    public string MenuTitle => Available is { } update
        ? string.Format(Strings.Get("update.menu"), update.DisplayVersion)
        : Strings.Get("menu.checkUpdates");

    private async void Run(CancellationToken stop)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(InstallsAtOnce ? 5 : 60), stop);
            while (!stop.IsCancellationRequested)
            {
                var now = DateTimeOffset.UtcNow;
                // A full check runs if none has succeeded this session, if there is no recorded
                // check, if 24 hours have passed, or if the clock now reads earlier than the last
                // check. For example, with a last check 23 hours ago and a successful check
                // already this session, only the critical path below is tried.
                var first = !_checkedSinceLaunch
                    || _record.LastCheck is not { } last
                    || now - last >= TimeSpan.FromDays(1) || now < last;
                try
                {
                    // The setting is read again on every pass, so switching it takes effect within
                    // the hour.
                    if (_options.CheckAutomatically() || InstallsAtOnce)
                    {
                        if (first) await CheckAsync(announce: true, stop);
                        // Nothing new: a release already cached is still worth
                        // announcing if it only now became critical.
                        else if (Available is { Critical: true } flagged && ShouldAnnounce(flagged, false))
                            await AnnounceAsync(flagged, stop);
                    }
                }
                catch (Exception error) when (error is not OperationCanceledException) { }
                // Failures are swallowed above, so the loop ends only when stop is cancelled.
                await Task.Delay(TimeSpan.FromHours(1), stop);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// Check now. Failures are shown where asked; the background check only
    /// notices the result, offline and all.
    public async Task<UpdateCheck> CheckAsync(bool announce, CancellationToken stop = default)
    {
        // Under tests or when disabled, this reports Offline and makes no network call.
        if (!ChecksHere) return new UpdateCheck(UpdateStatus.Offline, null, null);
        var check = await _checker.CheckAsync(CurrentVersion, PackageDetection.KernelVersion(), stop);
        // Any status other than UpToDate or Available returns before the record is touched, so
        // LastCheck and the cached manifest keep their earlier values.
        if (check.Status is not (UpdateStatus.UpToDate or UpdateStatus.Available)) return check;
        _record.LastCheck = DateTimeOffset.UtcNow;
        // Captured before the flag is set, so only the first successful check of a session passes
        // true to ShouldAnnounce.
        var firstCheckOfSession = !_checkedSinceLaunch;
        _checkedSinceLaunch = true;
        // An UpToDate result clears the cached manifest, which makes Available null again.
        _record.AvailableManifest = check is { Status: UpdateStatus.Available, Manifest: { } manifest } ? manifest : null;
        _record.Save(_recordPath);
        // Posted because this method may resume off the UI thread, and Changed handlers touch
        // controls.
        Dispatcher.UIThread.Post(() => Changed?.Invoke());

        if (check is { Status: UpdateStatus.Available, Update: { } update })
        {
            if (InstallsAtOnce)
            {
                await Dispatcher.UIThread.InvokeAsync(() => Install(update));
                return check;
            }
            if (announce && ShouldAnnounce(update, firstCheckOfSession))
                await AnnounceAsync(update, stop);
        }
        return check;
    }

    /// Whether the release is to be announced now, given what was announced before.
    private bool ShouldAnnounce(UpdateInfo update, bool firstCheckSinceLaunch)
    {
        // The alert is passed only when both its version and its date were recorded. Otherwise it
        // is null.
        var alert = _record is { CriticalAlertVersion: { } version, CriticalAlertDate: { } date }
            ? (version, date) : ((string, DateTimeOffset)?)null;
        return UpdateAnnouncement.ShouldAnnounce(
            Key(update), update.Critical, _record.AnnouncedVersion,
            alert, firstCheckSinceLaunch, DateTimeOffset.UtcNow);
    }

    private async Task AnnounceAsync(UpdateInfo update, CancellationToken stop)
    {
        // Taken before waiting out the busy state. A critical alert recorded at or after this
        // moment means Show already asked during the wait.
        var decided = DateTimeOffset.UtcNow;
        while (await Dispatcher.UIThread.InvokeAsync(_options.IsBusy)) await Task.Delay(TimeSpan.FromSeconds(30), stop);
        var key = Key(update);
        // Rechecked after the wait. A non-critical release counts as announced if its key matches.
        // A critical one counts only if it was alerted since the decision above.
        var announced = update.Critical
            ? _record.CriticalAlertVersion == key && _record.CriticalAlertDate is { } date && date >= decided
            : _record.AnnouncedVersion == key;
        if (announced || !_options.CheckAutomatically()) return;
        // The cached release may have changed or cleared while waiting, so only the same version
        // is shown.
        if (Available?.Version != update.Version) return;
        await Dispatcher.UIThread.InvokeAsync(Show);
    }

    /// <summary>
    /// The key joins the display version with the revision, so "2.4" with revision 3 gives "2.4-3".
    /// Two builds with one display version stay distinct.
    /// </summary>
    private static string Key(UpdateInfo update) => $"{update.DisplayVersion}-{update.Version.Revision}";

    /// The question itself, shown on top of whatever else is open. A second
    /// call brings the first one forward rather than asking twice.
    public async void Show()
    {
        var update = Available;
        if (update is null) return;
        var key = Key(update);
        // Saved before the duplicate-window checks, so even just bringing an existing window
        // forward counts as announced.
        _record.AnnouncedVersion = key;
        if (update.Critical)
        {
            _record.CriticalAlertVersion = key;
            _record.CriticalAlertDate = DateTimeOffset.UtcNow;
        }
        _record.Save(_recordPath);
        if (_progress is not null) { _progress.BringToFront(); return; }
        if (_notice is not null) { _notice.BringToFront(); return; }

        // CanInstall runs on the thread pool, and the prompt waits for its answer.
        var installs = await Task.Run(() => CanInstall(update));
        // In all three variants, index 0 installs or opens the download page, 1 opens the notes,
        // and 2 is Later.
        _notice = installs
            ? update.Critical
                ? new UpdateDialog(
                    string.Format(UpdateText.Get("CriticalTitle"), update.DisplayVersion),
                    string.Format(Strings.Get("update.text"), AppInfo.Version),
                    [Strings.Get("update.install"), Strings.Get("about.whatsNew"), Strings.Get("update.later")])
                : new UpdateDialog(
                    string.Format(Strings.Get("update.available"), update.DisplayVersion),
                    string.Format(Strings.Get("update.text"), AppInfo.Version),
                    [Strings.Get("update.install"), Strings.Get("about.whatsNew"), Strings.Get("update.later")])
            // Without a way to install here, the download page is offered instead.
            : new UpdateDialog(
                UpdateText.Get("Title"),
                string.Format(UpdateText.Get("Text"), update.DisplayVersion, AppInfo.Version),
                [UpdateText.Get("Download"), Strings.Get("about.whatsNew"), Strings.Get("update.later")]);
        // Closing the window without pressing a button yields the last index, which means Later.
        var choice = await _notice.Present();
        _notice = null;
        if (choice == 0)
        {
            if (installs) Install(update);
            else Open(update.Download);
        }
        else if (choice == 1)
            Open(update.Notes);
    }

    /// From the tray menu: asks for one if a release is already known,
    /// otherwise checks and asks if there is one.
    public async void CheckFromMenu()
    {
        // A release that is already cached is shown without contacting the server.
        if (Available is not null) { Show(); return; }
        UpdateCheck check;
        // An exception is treated as Failed, so the user sees the server error text rather than
        // nothing.
        try { check = await CheckAsync(announce: false); }
        catch (Exception) { check = new UpdateCheck(UpdateStatus.Failed, null, null); }
        switch (check.Status)
        {
            case UpdateStatus.UpToDate:
                await new UpdateDialog(UpdateText.Get("UpToDateTitle"),
                    string.Format(UpdateText.Get("UpToDateText"), AppInfo.Version),
                    [Strings.Get("update.later")]).Present();
                break;
            case UpdateStatus.Available:
                Show();
                break;
            // Covers Offline, Failed and any other status. Only Offline gets its own text.
            default:
                await new UpdateDialog(Strings.Get("update.failed.check"),
                    check.Status == UpdateStatus.Offline
                        ? UpdateText.Get("ErrorOffline")
                        : UpdateText.Get("ErrorServer"),
                    [Strings.Get("update.later")]).Present();
                break;
        }
    }

    /// The Updates tab's row: its label follows what is known, and its buttons
    /// check and install by the same calls the tray menu uses. The label's own
    /// text is set here, once, so a front-end need only build the row.
    public void AttachSettings(TextBlock status, Button checkNow, Button updateNow)
    {
        // This initial text is set only once. Refresh below changes just the install button's
        // visibility, and the text otherwise changes only through a manual check.
        status.Text = Available is { } known
            ? string.Format(Strings.Get("update.available"), known.DisplayVersion)
            : $"BrivaTia {AppInfo.Version}";
        void Refresh() => updateNow.IsVisible = Available is not null;
        Refresh();
        Changed += Refresh;
        // The handler unsubscribes once the row leaves the visual tree, so Changed stops updating
        // removed controls.
        status.DetachedFromVisualTree += (_, _) => Changed -= Refresh;
        updateNow.Click += (_, _) => { if (Available is not null) Show(); };
        checkNow.Click += async (_, _) =>
        {
            // Disabled during the check so clicks cannot start overlapping checks. The finally
            // block re-enables it even after a failure.
            checkNow.IsEnabled = false;
            status.Text = UpdateText.Get("Checking");
            UpdateCheck check;
            try { check = await CheckAsync(announce: false); }
            catch (Exception) { check = new UpdateCheck(UpdateStatus.Failed, null, null); }
            finally { checkNow.IsEnabled = true; }
            status.Text = check.Status switch
            {
                UpdateStatus.Available => string.Format(Strings.Get("update.available"), check.Update!.DisplayVersion),
                UpdateStatus.UpToDate => string.Format(UpdateText.Get("UpToDate"), AppInfo.Version),
                UpdateStatus.Offline => UpdateText.Get("ErrorOffline"),
                _ => UpdateText.Get("ErrorServer"),
            };
            Refresh();
            // A release found here is shown at once, as the tray menu does.
            if (check.Status == UpdateStatus.Available) Show();
        };
    }

    /// <summary>
    /// Holds both the downloaded package and install.log. Each install wipes it first, so the log
    /// keeps only the latest attempt.
    /// </summary>
    private static string Folder => Path.Combine(AppInfo.CacheFolder, "Update");

    public async void Install(UpdateInfo update)
    {
        if (_progress is not null) { _progress.BringToFront(); return; }
        var installed = await Task.Run(() => Installed);
        // With no detected package, or no package for its format, the download page is opened
        // instead.
        if (installed is null || update.PackageFor(installed.Format) is not { } package)
        {
            Open(update.Download);
            return;
        }
        var cancel = new CancellationTokenSource();
        var window = new UpdateProgressWindow(cancel.Cancel);
        _progress = window;
        // The field is cleared only if it still points at this window, so a newer window is not
        // forgotten.
        window.Closed += (_, _) => { if (_progress == window) _progress = null; };
        window.Show();
        window.Activate();

        string path;
        try
        {
            try { if (Directory.Exists(Folder)) Directory.Delete(Folder, true); }
            catch (Exception) { }
            // Progress is created on the UI thread, so the download progress reaches the window
            // there.
            path = await new UpdateDownloader(Http, PublicKey).DownloadAsync(
                package, Folder, new Progress<double>(window.ShowDownloading), cancel.Token);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            window.CloseQuietly();
            return;
        }
        catch (Exception error)
        {
            Log($"download of {package.File} failed: {error.Message}");
            window.CloseQuietly();
            Failed(update);
            return;
        }
        // A cancel pressed just as the download finished still stops before installing.
        if (cancel.IsCancellationRequested) { window.CloseQuietly(); return; }

        window.ShowInstalling();
        // RunInstaller blocks until the package manager exits, so it runs on the thread pool.
        var code = await Task.Run(() => RunInstaller(installed.Format, path));
        // The package is deleted whether or not the install succeeded.
        try { File.Delete(path); } catch { }
        if (code == 0)
        {
            Log($"installed {Path.GetFileName(path)}; starting again");
            // The cached release is cleared before restarting, so the new process does not start
            // out offering it.
            _record.AvailableManifest = null;
            _record.Save(_recordPath);
            window.CloseQuietly();
            _options.Restart();
            return;
        }
        window.CloseQuietly();
        // Exit code 126 closes without the failure dialog. Every other nonzero code, including -1
        // from RunInstaller, offers the download page.
        if (code != 126) Failed(update);
    }

    private static int RunInstaller(PackageFormat format, string path)
    {
        // When no install command can be built, this returns -1, which Install treats as a
        // failure.
        if (PackageDetection.InstallCommand(format, path, Elevate, PackageDetection.Which) is not { } command)
        {
            Log("no package manager or pkexec");
            return -1;
        }
        try
        {
            var start = new ProcessStartInfo(command.Executable)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (var argument in command.Arguments) start.ArgumentList.Add(argument);
            Log($"running {string.Join(' ', [command.Executable, ..command.Arguments])}");
            using var process = Process.Start(start)!;
            // Both streams are read concurrently before waiting, so a full output pipe cannot
            // block the child process while this thread waits.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            Log($"exit code {process.ExitCode}\n{output.Result}{errors.Result}");
            return process.ExitCode;
        }
        catch (Exception error)
        {
            Log($"could not run the package manager: {error.Message}");
            return -1;
        }
    }

    /// <summary>
    /// Button 0 opens the download page. Cancel or closing the window does nothing.
    /// </summary>
    private static async void Failed(UpdateInfo update)
    {
        if (await new UpdateDialog(Strings.Get("update.failed.install"), UpdateText.Get("FailedText"),
                [UpdateText.Get("Download"), Strings.Get("common.cancel")]).Present() == 0)
            Open(update.Download);
    }

    private static void Open(Uri page)
    {
        try
        {
            // The page is passed as a single argument with no shell. Any failure to launch is
            // ignored.
            var start = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            start.ArgumentList.Add(page.AbsoluteUri);
            Process.Start(start)?.Dispose();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Logging failures are ignored, so a log that cannot be written never interrupts an update.
    /// </summary>
    private static void Log(string text)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, "install.log"),
                $"{DateTime.Now:u}  {text}{Environment.NewLine}");
        }
        catch (Exception) { }
    }

}

/// A heading, what it means, and the buttons, chosen by index rather than by
/// result enum.
sealed class UpdateDialog : Window
{
    /// <summary>
    /// The first result wins. A click sets its index and then closes the window, and the later
    /// Closed handler's TrySetResult has no effect.
    /// </summary>
    private readonly TaskCompletionSource<int> _choice = new();

    public UpdateDialog(string heading, string text, string[] buttons)
    {
        Title = "BrivaTia";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;

        var content = new StackPanel
        {
            Margin = new Thickness(24, 24, 24, 20),
            Children =
            {
                new TextBlock
                {
                    Text = heading, TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 440, MinWidth = 300, FontSize = 18, FontWeight = FontWeight.SemiBold,
                    Margin = new Thickness(0, 0, 0, 8),
                },
                new SelectableTextBlock
                {
                    Text = text, TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 440, MinWidth = 300, FontSize = 14,
                },
            },
        };

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
        };
        for (var i = 0; i < buttons.Length; i++)
        {
            var index = i;
            var button = new Button
            {
                Content = buttons[i], MinWidth = 96, Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == 0, IsCancel = i == buttons.Length - 1,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            // The accent style is used only when there is a choice to highlight.
            if (i == 0 && buttons.Length > 1) button.Classes.Add("accent");
            button.Click += (_, _) => { _choice.TrySetResult(index); Close(); };
            buttonRow.Children.Add(button);
        }

        var buttonArea = new Border
        {
            Child = buttonRow, Padding = new Thickness(24, 16, 24, 16),
            Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
        };
        // Docked to the bottom. LastChildFill gives the text panel the rest of the window.
        DockPanel.SetDock(buttonArea, Dock.Bottom);

        Content = new DockPanel { LastChildFill = true, Children = { buttonArea, content } };

        Closed += (_, _) => _choice.TrySetResult(buttons.Length - 1);
    }

    /// <summary>
    /// The window is shown non-modally. The task completes when a button is pressed or the window
    /// closes.
    /// </summary>
    public Task<int> Present()
    {
        Show();
        Activate();
        return _choice.Task;
    }

    public void BringToFront()
    {
        // A minimized window is restored first, because activating it alone may leave it hidden.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
}
