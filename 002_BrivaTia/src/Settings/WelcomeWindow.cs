using System.Windows;
using System.Windows.Controls;
using BrivaTia.Foundation;
using BrivaTia.Pairing;

namespace BrivaTia.Settings;

/// <summary>
/// The welcome guide, shown at the first start (until Preferences.HasCompletedOnboarding) and from
/// Help: what the app does, adding the first device, and staying in the tray / starting with
/// Windows. Finishing or closing it counts as done, so it never comes back on its own.
/// </summary>
public sealed class WelcomeWindow : Window
{
    private static WelcomeWindow? s_shared;

    private readonly ContentControl _page = new() { Focusable = false };
    private readonly Button _back, _next;
    private int _step;

    public static void ShowSingle() =>
        WindowClosing.ShowSingle<WelcomeWindow>(() => s_shared!, () => s_shared = new WelcomeWindow(), w => w.Present());

    private WelcomeWindow()
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T.Get("welcome.title");
        Width = 520;
        Height = 420;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AutomationIds.Id(this, "Welcome");
        _back = new Button { Content = T.Get("common.back"), MinWidth = 96 }.Id("Welcome.Back");
        _next = new Button { MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), IsDefault = true }.Id("Welcome.Next");
        _next.SetResourceReference(StyleProperty, "AccentButtonStyle");
        _back.Click += (_, _) => Go(_step - 1);
        _next.Click += (_, _) => { if (_step < 2) Go(_step + 1); else this.CloseSafely(); };
        var footer = new Border { Padding = new Thickness(24, 16, 24, 16),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x12, 0x80, 0x80, 0x80)),
            Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { _back, _next } } };
        DockPanel.SetDock(footer, Dock.Bottom);
        Content = new DockPanel { Children = { footer, _page } };
        Closed += (_, _) =>
        {
            Preferences.Shared.HasCompletedOnboarding = true;
            if (ReferenceEquals(s_shared, this)) s_shared = null;
        };
        Go(0);
    }

    private void Go(int step)
    {
        _step = Math.Clamp(step, 0, 2);
        var page = new StackPanel { Margin = new Thickness(32, 28, 32, 20) };
        void Heading(string key) => page.Children.Add(new TextBlock { Text = T.Get(key), FontSize = 22, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        void Line(string key) => page.Children.Add(new TextBlock { Text = T.Get(key), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        switch (_step)
        {
            case 0:
                page.Children.Add(AppIcons.LogoImage(64).Also(i => { i.HorizontalAlignment = HorizontalAlignment.Left; i.Margin = new Thickness(0, 0, 0, 16); }));
                Heading("welcome.title");
                Line("welcome.what");
                Line("welcome.private");
                break;
            case 1:
                Heading("welcome.devices.title");
                Line("welcome.devices.text");
                var add = new Button { Content = T.Get("toolbar.addDevice"), HorizontalAlignment = HorizontalAlignment.Left }.Id("Welcome.AddDevice");
                add.Click += (_, _) => PairingFlow.Shared?.AddDevice(this);
                page.Children.Add(add);
                break;
            default:
                Heading("welcome.tray.title");
                Line("welcome.tray.text");
                page.Children.Add(Kit.Toggle(Preferences.Shared.KeepRunning, on => Preferences.Shared.KeepRunning = on)
                    .Also(b => b.Content = T.Get("settings.general.keepRunning")).Id("Welcome.KeepRunning"));
                page.Children.Add(Kit.Toggle(Startup.IsEnabled, Startup.Set)
                    .Also(b => { b.Content = T.Get("settings.general.openAtLogin"); b.Margin = new Thickness(0, 10, 0, 0); }).Id("Welcome.Startup"));
                break;
        }
        _page.Content = page;
        _back.Visibility = _step == 0 ? Visibility.Hidden : Visibility.Visible;
        _next.Content = T.Get(_step < 2 ? "common.next" : "welcome.done");
    }
}
