using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace BrivaTia.Foundation;

/// Closing guards for WPF Windows. A Close on a window that is already closing
/// or closed throws, so the guards read the window's internal fields.
static class WindowClosing
{
    /// <summary>
    /// Either field is null when the runtime's Window has no field of that name, and every reader
    /// below then reports false.
    /// </summary>
    static readonly FieldInfo Closing =
        typeof(Window).GetField("_isClosing", BindingFlags.NonPublic | BindingFlags.Instance);
    static readonly FieldInfo Disposed =
        typeof(Window).GetField("_disposed", BindingFlags.NonPublic | BindingFlags.Instance);
    /// The open Windows: Application.Windows, unless a test pins its own list.
    internal static Func<IEnumerable<Window>> Windows { get; set; } =
        () => Application.Current?.Windows.OfType<Window>().ToList() ?? [];

    /// Set while the application shuts down: no window opens through ShowSingle
    /// any more.
    public static bool Quitting { get; set; }

    /// Whether the internals exist the way this code reads them. Every reader
    /// below keys off <c>_isClosing</c>, and a .NET build that renamed it would
    /// silence each of them without a compiler saying a word, so the names are
    /// checked once against the running runtime.
    public static bool Supported => Closing != null && Disposed != null;

    /// True once Close was called or the window got disposed: a Close on it
    /// would throw, which is what the guard is for.
    public static bool IsClosingOrClosed(Window window)
    {
        // Either flag counts: closing has begun, or the window is already disposed.
        if (Closing?.GetValue(window) is true) return true;
        return Disposed?.GetValue(window) is true;
    }

    /// True after Close but before the window is actually gone.
    public static bool IsClosing(Window window) =>
        Closing?.GetValue(window) is true && Disposed?.GetValue(window) is not true;

    /// True only after the window is gone.
    public static bool IsClosed(Window window) => Disposed?.GetValue(window) is true;

    public static void CloseSafely(this Window window)
    {
        if (!IsClosingOrClosed(window)) window.Close();
    }

    /// A window that can serve as an owner: visible and not closing, null
    /// otherwise.
    public static Window Owner(Window window)
    {
        // A hidden or closing window is no owner; null lets a dialog open with no owner.
        return window is null || !window.IsVisible || IsClosingOrClosed(window) ? null : window;
    }

    /// Shows a single window: when <paramref name="current"/> is closing, wait
    /// for it to be gone and then re-ask, instead of creating a second window
    /// while the first still runs.
    public static void ShowSingle<T>(Func<T> current, Func<T> make, Action<T> present)
        where T : Window
    {
        // While quitting, no window is shown or created, not even an existing one.
        if (Quitting) return; // the application shuts down: no window may open
        var open = current();
        // A disposed window still referenced by the caller is treated as absent, so a fresh one is
        // made.
        if (open is not null && IsClosed(open)) open = null;
        if (open is null)
        {
            present(make());
            return;
        }
        if (!IsClosing(open))
        {
            present(open);
            return;
        }
        // Polls every 50 ms at Background priority on the window's own dispatcher until the
        // closing window is gone.
        var wait = new DispatcherTimer(
            DispatcherPriority.Background, open.Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        wait.Tick += (_, _) =>
        {
            // Waits only while the same window is still closing; if current() now returns another
            // window, it re-asks at once.
            if (ReferenceEquals(current(), open) && IsClosing(open)) return;
            wait.Stop();
            ShowSingle(current, make, present);
        };
        wait.Start();
    }

    /// Runs an action once no window is closing any more.
    public static void WhenNoneClosing(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        if (!dispatcher.CheckAccess()) // called off the UI thread
        {
            // Off the UI thread, the call moves to the dispatcher and all checks run there.
            dispatcher.BeginInvoke(() => WhenNoneClosing(action));
            return;
        }
        // With no window closing, the action runs at once and synchronously.
        if (!Windows().Any(IsClosing)) { action(); return; }
        var wait = new DispatcherTimer(
            DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        wait.Tick += (_, _) =>
        {
            // Re-reads the window list on each tick, so a window that starts closing during the
            // wait also delays the action.
            if (Windows().Any(IsClosing)) return;
            wait.Stop();
            action();
        };
        wait.Start();
    }
}
