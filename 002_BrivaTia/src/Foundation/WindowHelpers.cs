using System.Reflection;
using System.Windows;
using System.Windows.Interop;

namespace BrivaTia.Foundation;

/// <summary>Bringing a window to the person, and its Win32 handle.</summary>
public static class WindowHelpers
{
    /// <summary>When set (tests), receives each window <see cref="Present"/> would show.</summary>
    public static Action<Window>? Presenting { get; set; }

    /// <summary>Shows the window, restores it from the taskbar and brings it to the front.</summary>
    public static void Present(this Window window)
    {
        if (Presenting is { } hook) { hook(window); return; }
        if (WindowClosing.IsClosingOrClosed(window)) return;
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        // Windows only lets a foreground process take the foreground; a brief Topmost lifts the
        // window above the others even when the request is refused, and the flash tells where it is.
        window.Activate();
        if (!window.Topmost)
        {
            window.Topmost = true;
            window.Topmost = false;
        }
        Native.SetForegroundWindow(Handle(window));
        window.Focus();
    }

    /// <summary>The window's handle, made now if it has none yet.</summary>
    public static nint Handle(Window window) => new WindowInteropHelper(window).EnsureHandle();
}

/// <summary>Keeps a window whose size changed on the screen it is on.</summary>
public static class WindowFit
{
    /// <summary>Centres the window on its owner (or the work area) and pulls it inside the work area.</summary>
    public static void Recenter(Window window)
    {
        var area = SystemParameters.WorkArea;
        double w = window.ActualWidth, h = window.ActualHeight;
        var (cx, cy) = window.Owner is { IsVisible: true } owner
            ? (owner.Left + owner.ActualWidth / 2, owner.Top + owner.ActualHeight / 2)
            : (area.Left + area.Width / 2, area.Top + area.Height / 2);
        window.Left = Math.Max(area.Left, Math.Min(cx - w / 2, area.Right - w));
        window.Top = Math.Max(area.Top, Math.Min(cy - h / 2, area.Bottom - h));
    }
}

/// <summary>Menus open to the right of their item, whatever the pen-and-touch handedness setting says.</summary>
public static class MenuPlacement
{
    /// <summary>
    /// With "right-handed" tablet settings Windows drops menus to the left of the item
    /// (SystemParameters.MenuDropAlignment true). WPF caches the value in a private field, which
    /// is set back to false here; on a runtime without the field nothing changes.
    /// </summary>
    public static void UseStandardAlignment()
    {
        if (!SystemParameters.MenuDropAlignment) return;
        typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static)
            ?.SetValue(null, false);
    }
}
