/*
 * Keeps a notification-area icon in step with the BeamModel's transfer activity, and provides the
 * tray menu and the quit flow. The constructor subscribes Update to model changes and taskbar
 * theme changes. Update maps the activity through StateOf and rebuilds the still picture and
 * animation frames only when the (state, attention, dark) tuple differs from the last one drawn;
 * it refreshes the tooltip on every call. A DispatcherTimer drives Advance to cycle the frames. A
 * right click builds a fresh ContextMenu owned by an off-screen host window, and Dispose removes
 * the same three subscriptions and releases the icons.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrivaTia.Client;
using BrivaTia.Direct;
using BrivaTia.Foundation;
using BrivaTia.Main;
using BrivaTia.Model;
using BrivaTia.Pairing;
using BrivaTia.Settings;
using BrivaTia.Shell;
using WinForms = System.Windows.Forms;
using SysDrawing = System.Drawing;
using WpfMedia = System.Windows.Media;
using WpfWindow = System.Windows.Window;

namespace BrivaTia.Shell;

/// The notification area icon and its menu. The icon is the tray picture tinted
/// for the transfer state and animated while something transfers; it is only
/// redrawn when the state, attention, or theme actually changes. The menu is
/// rebuilt on each open, so it always shows a fresh snapshot.
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Its visibility follows the ShowTrayIcon preference, except for the few seconds after a
    /// Notify call while the preference hides it.
    /// </summary>
    private readonly WinForms.NotifyIcon _icon;
    private readonly BeamModel _model;
    /// <summary>
    /// Runs only while Update has built animation frames; each tick calls Advance.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _animation;
    /// <summary>
    /// Created on the first ShowMenu call and reused afterwards; cleared when found closing so that
    /// a new host is made.
    /// </summary>
    private WpfWindow? _menuHost;
    /// <summary>
    /// Index into _frames of the picture currently shown.
    /// </summary>
    private int _frame;
    /// <summary>
    /// The tuple last drawn; it stays null until the first Update, so that first call always draws.
    /// </summary>
    private (TrayState state, bool attention, bool dark)? _drawn;
    /// <summary>
    /// Owned by this class: disposed when replaced in Update and in Dispose.
    /// </summary>
    private SysDrawing.Icon? _still;
    /// <summary>
    /// Empty whenever the icon is not animating; Advance relies on that to do nothing.
    /// </summary>
    private SysDrawing.Icon[] _frames = [];

    /// <summary>
    /// Update runs at the end of the constructor, so the icon has a picture and a tooltip as soon
    /// as it exists.
    /// </summary>
    public TrayIcon(BeamModel model)
    {
        _model = model;
        _animation = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal)
        {
            Interval = TrayPictures.Interval,
        };
        _animation.Tick += (_, _) => Advance();
        _icon = new WinForms.NotifyIcon
        {
            Text = "BrivaTia",
            Visible = Preferences.Shared.ShowTrayIcon,
        };
        // Only the left and right buttons act; other buttons are ignored.
        _icon.MouseUp += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Right) ShowMenu();
            else if (e.Button == WinForms.MouseButtons.Left) MainWindow.ShowSingle();
        };
        _icon.BalloonTipClicked += (_, _) => MainWindow.ShowSingle();
        _model.Changed += Update;
        AppIcons.TaskbarThemeChanged += Update;
        Preferences.Shared.PropertyChanged += OnPreference;
        Update();
    }

    /// <summary>
    /// Property changes other than ShowTrayIcon are ignored.
    /// </summary>
    private void OnPreference(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Preferences.ShowTrayIcon)) _icon.Visible = Preferences.Shared.ShowTrayIcon;
    }

    /// Tint and attention flag, derived from the activity snapshot. Paused work
    /// keeps the sending tint; held work reads as waiting. Kept static and pure.
    internal static (TrayState State, bool Attention) StateOf(Activity activity)
    {
        // The checks run in order, so Sending wins over Receiving. With Sending=0, Receiving=2 and
        // Queued=5 the result is Receiving. With no counts but state Transferring, the result is
        // Sending. With only Queued=3, the result is Waiting.
        var state = activity.Sending > 0 ? TrayState.Sending
            : activity.Receiving > 0 ? TrayState.Receiving
            : activity.State == ActivityState.Transferring ? TrayState.Sending
            : activity.Queued > 0 || activity.State == ActivityState.WaitingForDevice ? TrayState.Waiting
            : TrayState.Idle;
        // Attention is independent of the tint: Sending=1 with NeedsAttention=1 gives (Sending,
        // true).
        var attention = activity.NeedsAttention > 0 || activity.State == ActivityState.NeedsAttention;
        return (state, attention);
    }

    /// <summary>
    /// These read back what was last drawn rather than recomputing it; State reads Idle before the
    /// first draw.
    /// </summary>
    internal TrayState State => _drawn?.state ?? TrayState.Idle;
    internal bool Attention => _drawn?.attention ?? false;
    internal bool Animating => _animation.IsEnabled;
    internal string Tooltip => _icon.Text;

    private void Update()
    {
        var activity = _model.Activity;
        var (state, attention) = StateOf(activity);
        var dark = AppIcons.IsTaskbarDark;
        // A taskbar theme flip on its own also forces a redraw, because the dark flag is part of
        // the compared tuple.
        if (_drawn is not { } drawn || drawn.state != state || drawn.attention != attention || drawn.dark != dark)
        {
            _drawn = (state, attention, dark);
            // The old pictures are disposed only after the NotifyIcon has been handed the new
            // still picture, so it never holds a disposed icon.
            var oldStill = _still;
            var oldFrames = _frames;
            _still = TrayPictures.Make(state, attention);
            // Animation frames are only built when the icon animates and the
            // system allows client area animation.
            var animate = state is TrayState.Sending or TrayState.Receiving
                && SystemParameters.ClientAreaAnimation;
            // Builds 24 separate frames, indexes 0 to 23, each passed to TrayPictures.Make.
            _frames = animate
                ? Enumerable.Range(0, 24).Select(i => TrayPictures.Make(state, attention, i)).ToArray()
                : [];
            _icon.Icon = _still;
            oldStill?.Dispose();
            foreach (var icon in oldFrames) icon.Dispose();
            // A new animation restarts from frame 0 because the frame set has just been replaced.
            if (animate) { _frame = 0; _animation.Start(); }
            else _animation.Stop();
        }
        // The tooltip is capped at 127 characters by the notification area.
        var tip = attention ? T.Get("tray.tip.attention")
            : state is TrayState.Sending or TrayState.Receiving
                ? T.Count("tray.tip.transferring", Math.Max(1, activity.Sending + activity.Receiving))
            : state == TrayState.Waiting
                ? T.Count("tray.tip.waiting", Math.Max(1, activity.Queued))
            : T.Get("tray.tip.idle");
        // The text is recomputed even when nothing is redrawn, since counts change without
        // changing the state. Math.Max(1, …) covers a Transferring state with zero counts, which
        // is tinted Sending and so reports 1. A 130-character text is cut to its first 120
        // characters.
        _icon.Text = tip.Length > 120 ? tip[..120] : tip;
    }

    private void Advance()
    {
        // A tick that arrives while no frames exist leaves the icon unchanged.
        if (_frames.Length == 0) return;
        // Wraps around: from frame 23 the next frame is 0.
        _frame = (_frame + 1) % _frames.Length;
        _icon.Icon = _frames[_frame];
    }

    /// A balloon tip over the icon, shown for 5 s; the platform may withhold
    /// balloons for reasons of its own.
    public void Notify(string title, string text)
    {
        // Remembers whether the icon was visible, so that a hidden icon is shown only for the
        // balloon.
        var showing = _icon.Visible;
        _icon.Visible = true;
        _icon.ShowBalloonTip(5_000, title, text, WinForms.ToolTipIcon.None);
        if (!showing)
        {
            // A transient notification must not leave a permanent tray presence
            // behind when the preference keeps the icon hidden.
            var hide = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
            // The timer stops itself on its first tick, 12 s later. It then applies the preference
            // as it stands at that moment, not the earlier visibility.
            hide.Tick += (_, _) =>
            {
                hide.Stop();
                _icon.Visible = Preferences.Shared.ShowTrayIcon;
            };
            hide.Start();
        }
    }

    // MARK: The menu

    /// The tray menu: the transfer summary, then the app's actions in groups
    /// behind dividers, opened at the mouse pointer.
    internal void ShowMenu()
    {
        // No menu opens once quitting has begun.
        if (WindowClosing.Quitting) return;
        if (_menuHost is not null && WindowClosing.IsClosingOrClosed(_menuHost)) _menuHost = null;
        // The menu is owned by a hidden, off-screen window brought to the
        // foreground, so a click outside the menu dismisses it.
        var host = _menuHost ?? (_menuHost = CreateMenuHost());
        // Show, Activate and SetForegroundWindow run before the menu opens, so that the host is
        // the foreground window.
        host.Show();
        host.Activate();
        Native.SetForegroundWindow(WindowHelpers.Handle(host));
        var menu = BuildMenu();
        // The host is hidden again after each menu closes, unless it is already being closed, as
        // happens in Dispose.
        menu.Closed += (_, _) =>
        {
            if (!WindowClosing.IsClosingOrClosed(host)) host.Hide();
        };
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.IsOpen = true;
    }

    /// A transparent 1×1 window parked off-screen that owns the tray menu.
    private static WpfWindow CreateMenuHost() => new()
    {
        WindowStyle = WindowStyle.None,
        ShowInTaskbar = false,
        AllowsTransparency = true,
        Background = System.Windows.Media.Brushes.Transparent,
        Width = 1,
        Height = 1,
        Left = -10000,
        Top = -10000,
        Topmost = true,
    };

    /// <summary>
    /// Each call builds a new menu. The shared size scope lets all items line up their icon and
    /// text columns.
    /// </summary>
    internal System.Windows.Controls.ContextMenu BuildMenu()
    {
        var menu = new System.Windows.Controls.ContextMenu { FontSize = 12, MinWidth = 300 };
        System.Windows.Controls.Grid.SetIsSharedSizeScope(menu, true);
        // The transfer summary is a header item whose template strips the item
        // chrome and which takes no hit testing, so it reads as content rather
        // than an action.
        var panel = new System.Windows.Controls.MenuItem { Header = Panel(), IsHitTestVisible = false, Focusable = false, Template = PanelTemplate() };
        menu.Items.Add(panel.Id("Tray.Panel"));
        menu.Items.Add(Separator());
        menu.Items.Add(Item(T.Get("tray.open"), "\uE8A7", () => MainWindow.ShowSingle()));
        menu.Items.Add(Item(T.Get("tray.send"), "\uE724", () => SendFiles()));
        // When PairingFlow.Shared is null, clicking this item does nothing.
        menu.Items.Add(Item(T.Get("guest.menu"), null, () => PairingFlow.Shared?.SendToGuest()));
        menu.Items.Add(Separator());
        menu.Items.Add(Item(T.Get("menu.settings"), null, () => SettingsWindow.ShowSingle()));
        var updates = DirectApp.Updates;
        var update = updates?.Available;
        // The update item appears only when an update is available. A non-null update implies a
        // non-null updates, which the closure then uses.
        if (update is not null)
        {
            menu.Items.Add(Item(T.Format("update.menu", UpdateNotifier.Format(update.Version)), null,
                () => updates!.Show()));
        }
        menu.Items.Add(Item(T.Get("menu.about"), null, () => AboutWindow.ShowSingle()));
        // This item is added even when Updates is null; a click then does nothing.
        menu.Items.Add(Item(T.Get("menu.checkUpdates"), null, () => updates?.CheckFromMenu()));
        menu.Items.Add(Separator());
        menu.Items.Add(Item(T.Get("tray.quit"), null, () => AskQuit()));
        return menu.Apply();
    }

    /// The summary at the menu's top: up to three active transfers with their
    /// peer, direction and progress, or a count of what needs attention or waits.
    internal FrameworkElement Panel()
    {
        // Uses a resource reference for the secondary text brush, so the colour follows theme
        // changes while the menu is open.
        TextBlock Quiet(string text)
        {
            var block = new TextBlock { Text = text, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
            block.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            return block;
        }
        var panel = new StackPanel { Width = 280, Margin = new Thickness(4, 6, 4, 6) };
        // Materialized once, so counting the items and taking three of them use the same snapshot.
        var all = _model.In(TransferList.Active).ToList();
        foreach (var info in all.Take(3))
        {
            var row = new StackPanel { Margin = new Thickness(0, 2, 0, 6) };
            row.Children.Add(new TextBlock { Text = Words.Title(info), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(Quiet(info.Direction == TransferDirection.Receive
                ? T.Format("transfer.from", info.DeviceName) : T.Format("transfer.to", info.DeviceName)));
            // The bar's Maximum is 1, so Progress is read as a fraction from 0 to 1.
            if (info.State == TransferState.Transferring)
            {
                row.Children.Add(new System.Windows.Controls.ProgressBar
                {
                    Height = 3, Maximum = 1, Value = info.Progress,
                    Foreground = Palette.Amber, Margin = new Thickness(0, 3, 0, 2),
                });
                row.Children.Add(Quiet(Words.Progress(info)));
            }
            else row.Children.Add(Quiet(Words.State(info)));
            panel.Children.Add(row);
        }
        if (all.Count > 3) panel.Children.Add(Quiet(T.Count("tray.more", all.Count - 3)));
        // Used only when nothing is active. Attention wins over queued, and idle is shown only
        // when both counts are zero.
        if (all.Count == 0)
        {
            var attention = _model.Count(TransferList.Attention);
            var queued = _model.Count(TransferList.Queued);
            panel.Children.Add(Quiet(attention > 0 ? T.Count("tray.attention", attention)
                : queued > 0 ? T.Count("tray.waiting", queued) : T.Get("tray.idle")));
        }
        return panel;
    }

    /// <summary>
    /// The template presents only the Header with a 10-pixel side margin, replacing the usual menu
    /// item visuals.
    /// </summary>
    private static ControlTemplate PanelTemplate()
    {
        var template = new ControlTemplate(typeof(System.Windows.Controls.MenuItem));
        var content = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        content.SetValue(System.Windows.Controls.ContentPresenter.ContentSourceProperty, "Header");
        content.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 2, 10, 2));
        template.VisualTree = content;
        return template;
    }

    private static void SendFiles()
    {
        // The main window is shown first so that MainWindow.Current exists before ChooseAndSend is
        // called.
        MainWindow.ShowSingle();
        MainWindow.Current?.ChooseAndSend();
    }

    /// Quit the app, asking first when something may be interrupted.
    internal static async void AskQuit(BeamModel? model = null)
    {
        // This method is async void, so any failure is caught here and the app quits anyway.
        try
        {
            model ??= MainWindow.Model;
            var facts = model is null
                ? QuitFacts.None
                : await QuitFacts.AskAsync(model);
            // OK quits. No, with KeepRunning on, closes the main window and leaves the app
            // running. Cancel, or No with KeepRunning off, does nothing. The dialog appears only
            // when WouldInterrupt is true.
            if (facts.WouldInterrupt && AskQuitDialog(facts) is var choice
                && choice != MessageBoxResult.OK)
            {
                if (choice == MessageBoxResult.No && MainWindow.Current is { } main
                    && Preferences.Shared.KeepRunning)
                    WindowClosing.CloseSafely(main);
                return;
            }
            App.Quit();
        }
        catch
        {
            App.Quit();
        }
    }

    /// <summary>
    /// Each reason with a non-zero count becomes a paragraph, followed by the two fixed
    /// explanations, all joined with blank lines. The three buttons return No, OK and Cancel, which
    /// AskQuit interprets.
    /// </summary>
    internal static MessageBoxResult AskQuitDialog(QuitFacts facts)
    {
        var parts = new List<string>();
        if (facts.Active > 0) parts.Add(T.Format("quit.active", facts.Active));
        if (facts.Queued > 0) parts.Add(T.Format("quit.waiting", facts.Queued));
        if (facts.Offers > 0) parts.Add(T.Format("quit.offers", facts.Offers));
        if (facts.Guests > 0) parts.Add(T.Format("quit.guests", facts.Guests));
        if (facts.Pairing) parts.Add(T.Get("quit.pairing"));
        parts.Add(T.Get("quit.explain"));
        parts.Add(T.Get("quit.resume"));
        return MessageDialog.Ask(
            MainWindow.Current, T.Get("quit.title"), string.Join(Environment.NewLine + Environment.NewLine, parts),
            MessageBoxImage.Question, MessageBoxResult.Cancel,
            (T.Get("quit.keepRunning"), MessageBoxResult.No),
            (T.Get("quit.anyway"), MessageBoxResult.OK),
            (T.Get("quit.cancel"), MessageBoxResult.Cancel));
    }

    private static System.Windows.Controls.Separator Separator()
    {
        var separator = new System.Windows.Controls.Separator();
        // The style is set by resource reference, so it is looked up when the separator is shown
        // rather than now.
        separator.SetResourceReference(FrameworkElement.StyleProperty, "CompactMenuSeparator");
        return separator;
    }

    /// A menu item in the compact menu style, with an optional icon-font glyph.
    internal static System.Windows.Controls.MenuItem Item(string title, string? glyph, Action? action = null)
    {
        var item = new System.Windows.Controls.MenuItem { Header = title };
        item.SetResourceReference(FrameworkElement.StyleProperty, "CompactMenuItem");
        if (glyph is not null)
        {
            item.Icon = new TextBlock { Text = glyph, FontFamily = Ui.IconFont, FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        // An item built without an action is still clickable but does nothing.
        if (action is not null) item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Disposes the icon and nulls the field, so later code cannot reuse the disposed icon.
    /// </summary>
    private static void Dispose(ref SysDrawing.Icon? icon) { icon?.Dispose(); icon = null; }

    /// <summary>
    /// Reverses the constructor's three subscriptions and stops the timer. The icon is hidden
    /// before disposal so that it leaves the notification area.
    /// </summary>
    public void Dispose()
    {
        _animation.Stop();
        _model.Changed -= Update;
        AppIcons.TaskbarThemeChanged -= Update;
        Preferences.Shared.PropertyChanged -= OnPreference;
        _icon.Visible = false;
        _icon.Dispose();
        if (_menuHost is not null) WindowClosing.CloseSafely(_menuHost);
        Dispose(ref _still);
        foreach (var icon in _frames) icon.Dispose();
    }
}
