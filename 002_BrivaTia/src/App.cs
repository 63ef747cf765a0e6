/*
 * Runs the WPF application as one tray-resident instance per set of named objects: the first copy
 * owns a named mutex and listens on two named events, while later copies either signal it to show
 * its window or, with --quit, ask it to exit and wait for it. Startup builds one BeamModel from
 * the command-line arguments and hands it to the windows, pairing flow, tray and notification
 * hooks before starting the core service. Quitting goes through Leave, which closes every window
 * on a timer and then shuts down. OnExit then releases the watchers, stops the service within a
 * time limit, disposes the named handles and can relaunch the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BrivaTia.Client;
using BrivaTia.Direct;
using BrivaTia.Foundation;
using BrivaTia.Guests;
using BrivaTia.Main;
using BrivaTia.Model;
using BrivaTia.Pairing;
using BrivaTia.Settings;
using BrivaTia.Shell;
using BrivaTia.Text;
using BrivaTia.WindowsHost;
using Microsoft.Win32;

namespace BrivaTia;

public partial class App : Application
{
    /// <summary>后台进程必须超时也结束，否则升级与退出永远等不到释放。</summary>
    internal static readonly TimeSpan StopWait = TimeSpan.FromSeconds(15);

    /// <summary>本次退出已经确认；确认后就不再打扰对方。</summary>
    internal static DateTime QuitPreparedAt { get; set; } = DateTime.MinValue;
    /// <summary>
    /// Names shared by every copy that opens them: the mutex decides which copy is primary, and the
    /// two events carry show and quit requests to it.
    /// </summary>
    const string InstanceName = "BrivaTia.SingleInstance";
    const string ShowSignal = "BrivaTia.ShowWindow";
    const string QuitSignal = "BrivaTia.Quit";

    Mutex _instance;
    EventWaitHandle _show, _quit;
    TrayIcon _tray;
    BrivaTia.WindowsHost.NetworkWatcher _network;
    Awake _awake;
    /// <summary>
    /// Set by Restart through Leave and read at the end of OnExit, after the mutex is released, so
    /// the relaunched copy can become primary.
    /// </summary>
    bool _restart;

    internal static BeamModel Model { get; private set; }

    static App Running => Current as App;

    protected override void OnStartup(StartupEventArgs e)
    {
        MenuPlacement.UseStandardAlignment();
        base.OnStartup(e);

        // With --quit this copy never takes the mutex; it only signals the running copy, waits for
        // it, and exits.
        if (e.Args.Contains("--quit", StringComparer.OrdinalIgnoreCase))
        {
            QuitRunningCopy();
            Shutdown();
            return;
        }

        // first is true only when this call created the mutex; ownership stays in _instance until
        // OnExit disposes it.
        _instance = new Mutex(true, InstanceName, out bool first);
        if (!first)
        {
            // Lets the running copy bring its window to the front when it handles the show signal;
            // if the event cannot be opened, the error is ignored and this copy simply exits.
            Native.AllowSetForegroundWindow(-1);

            try { EventWaitHandle.OpenExisting(ShowSignal).Set(); }
            catch { }
            Shutdown();
            return;
        }

        // AutoReset events: each Set wakes the listener thread exactly once, so one request runs
        // the action once.
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignal);
        _quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitSignal);
        Listen(_show, () => BrivaTia.Main.MainWindow.ShowSingle());
        Listen(_quit, Quit);

        AppLanguage.Apply();
        ApplyAppearance();
        DispatcherUnhandledException += OnUnhandledException;
        AppIcons.Start();
        AccessibleNames.Start();
        ErrorLog.Enabled = true;

        // The relay address is passed only when the arguments produce the concrete BeamService;
        // other service types get null.
        IBeamService service = BeamServices.Create(e.Args);
        BeamModel model = new(service, service is BeamService ? "wss://relay.example/v1/ws" : null);
        Model = model;
        BrivaTia.Main.MainWindow.Model = model;
        SettingsWindow.Model = model;
        PairingFlow.Shared = new PairingFlow(model);
        ReceiveWindow.Follow(model);
        GuestSessionWindow.Follow(model);
        TextFeature.Follow(model);
        ReceivedFolder.Follow(model);

        _tray = new TrayIcon(model);
        // These hooks route pairing and receive messages through the tray icon, so the tray is
        // created before them.
        PairingFlow.Shared.Notify = text => _tray?.Notify("BrivaTia", text);
        ReceiveWindow.Notify = text => _tray?.Notify("BrivaTia", text);
        FollowNotifications(model);
        // StartCore is not awaited, so startup continues while the service starts and the
        // already-running warning can appear later.
        StartCore(model);
        _network = new BrivaTia.WindowsHost.NetworkWatcher(service);
        _awake = new Awake(model);
        SystemEvents.PowerModeChanged += OnPowerModeChanged;

        DirectApp.Start(
            () => false,
            autoInstallNow: e.Args.Contains("--install-update-now", StringComparer.OrdinalIgnoreCase));
        InstallCount.Start();

        // 开机登录后默认静默常驻托盘，避免每次登录都弹主窗抢焦点。
        bool background = e.Args.Contains("--background", StringComparer.OrdinalIgnoreCase);
        if (!background)
        {
            BrivaTia.Main.MainWindow.ShowSingle();
        }

        // Background launches skip the welcome window too, so onboarding waits for a launch
        // without --background.
        if (!Preferences.Shared.HasCompletedOnboarding && !background)
        {
            WelcomeWindow.ShowSingle();
        }
    }

    /// <summary>电脑从睡眠中恢复时，通知网络监视器。</summary>
    void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume) _network?.Notify("resume from sleep");
    }

    static async Task StartCore(BeamModel model)
    {
        await model.StartAsync();

        // Another copy of Beam on this computer uses the same port, so this
        // one would sit idle — showing "Starting…" forever. Say why.
        if (BeamServices.IsAlreadyRunning(model.Service))
        {
            WindowClosing.WhenNoneClosing(() => MessageDialog.Show(
                BrivaTia.Main.MainWindow.Current, T.Get("error.alreadyRunning"),
                "BrivaTia", icon: MessageBoxImage.Warning));
        }
    }

    void Listen(EventWaitHandle signal, Action action) =>
        new Thread(() =>
        {
            try
            {
                // WaitOne blocks the background thread; each wake posts the action to the UI
                // dispatcher. Disposing the event in OnExit makes WaitOne throw
                // ObjectDisposedException, which ends the thread.
                while (signal.WaitOne())
                {
                    Dispatcher.BeginInvoke(action);
                }
            }
            catch (ObjectDisposedException)
            {
            }
        })
        { IsBackground = true, Name = "BrivaTia signal listener" }.Start();

    /// <summary>安装器覆盖文件：先叫正在跑的后台退出，再等进程真的结束。</summary>
    static void QuitRunningCopy()
    {
        try
        {
            using EventWaitHandle quit = EventWaitHandle.OpenExisting(QuitSignal);
            quit.Set();
        }
        catch (Exception) { return; } // 没有后台在跑 —— 交给安装器。

        // Waits up to 10 seconds for each other process with the same name in the same session, so
        // files are not replaced while the old copy is still running.
        Process self = Process.GetCurrentProcess();
        foreach (Process other in Process.GetProcessesByName(self.ProcessName))
        {
            using (other)
            {
                try
                {
                    if (other.Id != self.Id && other.SessionId == self.SessionId)
                    {
                        other.WaitForExit(10_000);
                    }
                }
                catch (Exception) { }
            }
        }
    }

    /// <summary>把 Appearance 偏好映射到 WPF 窗口系统级明暗模式。</summary>
    internal static void ApplyAppearance()
    {
        if (Application.Current is not { } wpf)
        {
            return;
        }

        wpf.ThemeMode = Preferences.Shared.Appearance switch
        {
            "light" => ThemeMode.Light,
            "dark" => ThemeMode.Dark,
            _ => ThemeMode.System
        };
    }

    /// <summary>成功是悄悄的：只有用户点开才显示的传输，才值得打扰。</summary>
    void FollowNotifications(BeamModel model)
    {
        // Remembers the last list each transfer was in; a notification fires only when a transfer
        // is first seen or moves to a different list.
        Dictionary<string, TransferList> known = new();
        model.TransferChanged += transfer =>
        {
            TransferList list = BeamModel.ListOf(transfer);
            known.TryGetValue(transfer.TransferId, out TransferList earlier);
            bool seen = known.ContainsKey(transfer.TransferId);
            known[transfer.TransferId] = list;

            // Example: a transfer first reported as Completed notifies; a later update that leaves
            // it in Completed returns here.
            if (seen && earlier == list) return;
            Preferences preferences = Preferences.Shared;

            string body = list switch
            {
                TransferList.Completed =>
                    transfer.State == TransferState.Completed && preferences.NotifyCompleted
                        ? T.Format(transfer.Direction == TransferDirection.Receive ? "receive.done.notification" : "sent.done.notification", transfer.DeviceName)
                        : null,
                TransferList.Attention =>
                    preferences.NotifyAttention ? T.Get("attention.notification") : null,
                _ => null
            };
            if (body is null) return;
            // No tray message while the main window has focus, since the user can already see the
            // change.
            if (BrivaTia.Main.MainWindow.Current is { IsActive: true }) return;
            if (preferences.NotifyNames) body = $"{Words.Title(transfer)}: {body}";

            _tray?.Notify("BrivaTia", body);
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Releases the watchers, tray and power-event handler before stopping the service, so none
        // of them react while the service shuts down.
        DirectApp.Stop();
        InstallCount.Stop();
        _tray?.Dispose();
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        _network?.Dispose();
        _awake?.Dispose();
        if (Model?.Service is { } service)
        {
            try
            {
                // Runs the async stop on the thread pool and blocks for at most StopWait (15 s);
                // if that runs out, exit continues without waiting further. Running it off the UI
                // thread means its awaits do not need the blocked dispatcher.
                _ = Task.Run(async () =>
                {
                    await PrepareQuitQuietly(service);
                    await service.StopAsync();
                    await service.DisposeAsync();
                }).Wait(StopWait);
            }
            catch (Exception error) { Log(error); }
        }
        // The mutex is released before the relaunch below, so the new copy can create it and
        // become the primary.
        _show?.Dispose();
        _quit?.Dispose();
        _instance?.Dispose();
        if (_restart && Environment.ProcessPath is { } path)
        {
            Process.Start(path);
        }
        base.OnExit(e);
    }

    /// <summary>Ask the user first, unless the user already decided to quit.</summary>
    public static void Quit()
    {
        Leave(restart: false);
    }

    public static void Restart()
    {
        Leave(restart: true);
    }

    internal static Action<bool> QuitForTests { get; set; }

    static void Leave(bool restart)
    {
        // Lets tests replace the whole close-and-shutdown sequence.
        if (QuitForTests is { } quit)
        {
            quit(restart);
            return;
        }

        // Once Quitting is set, repeated calls do nothing, so a second Quit does not start another
        // timer.
        if (WindowClosing.Quitting || Current is not { } app)
        {
            return;
        }
        WindowClosing.Quitting = true;
        if (restart && Running is { } running)
        {
            running._restart = true;
        }

        // A polite window (Settings, Welcome) shows its field's warning and
        // cancels the close. Retry after the user has dealt with it.
        DateTime until = DateTime.UtcNow.AddSeconds(10);
        // Ticks every 30 ms at Background priority, so window closing runs between other UI work.
        DispatcherTimer step = new(DispatcherPriority.Background, app.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(30)
        };
        step.Tick += (_, _) =>
        {
            bool more = false;
            try
            {
                foreach (Window window in app.Windows.OfType<Window>().ToList())
                {
                    WindowClosing.CloseSafely(window);
                }
                // While any window still reports closing, the timer keeps retrying, but only until
                // the 10 second deadline; after that the app shuts down even if a window cancelled
                // its close.
                more = app.Windows.OfType<Window>().Any(WindowClosing.IsClosing)
                    && DateTime.UtcNow < until;
            }
            catch (Exception error)
            {
                Log(error);
            }
            finally
            {
                if (!more)
                {
                    step.Stop();
                    try
                    {
                        // If Shutdown throws, the error is logged and the process exits with code
                        // 0 instead.
                        app.Shutdown();
                    }
                    catch (Exception error)
                    {
                        Log(error);
                        Environment.Exit(0);
                    }
                }
            }
        };
        step.Start();
    }

    /// <summary>
    /// 退出时礼貌通知对端；已经特地确认过就不再打扰。把退出弄得迟钝的，
    /// 是与一个已经失踪的人漫长的对话，不会是礼貌。
    /// </summary>
    internal static async Task PrepareQuitQuietly(IBeamService service)
    {
        // Skips the notice when quitting was confirmed in the last 10 seconds; with the default
        // MinValue the difference is huge, so the notice is sent.
        if (DateTime.UtcNow - QuitPreparedAt < TimeSpan.FromSeconds(10)) return;
        // The peer gets at most 2 seconds; a timeout or failure is only logged and shutdown
        // continues.
        try { await service.PrepareQuitAsync().WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (Exception error) { Log(error); }
    }

    static void Log(Exception error)
    {
        // Every failure while writing the log is swallowed, so logging can never break exit or
        // error handling.
        try
        {
            Directory.CreateDirectory(AppInfo.LocalDataFolder);
            File.AppendAllText(Path.Combine(AppInfo.LocalDataFolder, "log.txt"),
                $"{DateTime.Now:u}  {error}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }

    void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception);
        MessageDialog.Show(e.Exception.Message, T.Get("App_UnexpectedErrorTitle"),
            icon: MessageBoxImage.Warning);
        // Marking the exception handled keeps the application running after the dialog is closed.
        e.Handled = true;
    }
}
