/*
 * Keeps at most one About window: ShowSingle gives WindowClosing.ShowSingle a getter for the
 * shared field, a factory and WindowHelpers.Present. The Closed handler clears that field, so the
 * next call builds a fresh window.
 */
using System.Windows;
using System.Windows.Controls;
using BrivaTia.Foundation;

namespace BrivaTia.Settings;

// Help > About as a real window with system chrome.
public sealed class AboutWindow : Window
{
    private static AboutWindow? s_shared;

    public static void ShowSingle() => WindowClosing.ShowSingle(
        () => s_shared, () => s_shared = new AboutWindow(), WindowHelpers.Present);

    /// <summary>The open About window, if any.</summary>
    internal static AboutWindow? Current => s_shared;

    private AboutWindow()
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T.Get("About_WindowTitle");
        SizeToContent = SizeToContent.Height;
        Width = 420;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = Ui.Scrolling(new AboutView(false));
        Closed += (_, _) => { s_shared = null; };
    }
}
