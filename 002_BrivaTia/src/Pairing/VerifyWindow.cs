using System.Windows;
using System.Windows.Controls;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;
using BrivaTia.Settings;

namespace BrivaTia.Pairing;

/// <summary>
/// Checking a trusted device by eye: this PC's fingerprint and the one on record for the other
/// device, in the same grouping the other device shows, to be compared aloud or side by side.
/// Nothing is changed here; a mismatch is pointed at Repair.
/// </summary>
public sealed class VerifyWindow : Window
{
    public static VerifyWindow Open(Window? owner, BeamModel model, TrustedDevice device)
    {
        var window = new VerifyWindow(model, device);
        if (WindowClosing.Owner(owner!) is { } host)
            (window.Owner, window.WindowStartupLocation) = (host, WindowStartupLocation.CenterOwner);
        window.ShowDialog();
        return window;
    }

    private VerifyWindow(BeamModel model, TrustedDevice device)
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = T.Format("verify.title", device.DisplayName);
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AutomationIds.Id(this, "Verify");

        var body = new StackPanel { Margin = new Thickness(24, 22, 24, 22) };
        body.Children.Add(new TextBlock { Text = Title, FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8) });
        body.Children.Add(new TextBlock { Text = T.Format("verify.text", device.DisplayName), TextWrapping = TextWrapping.Wrap });
        void Print(string label, string fingerprint, string id)
        {
            body.Children.Add(SettingsKit.Secondary(label, 0, 14));
            body.Children.Add(Kit.Selectable(Words.Fingerprint(fingerprint), true, 15).Id(id));
        }
        Print(T.Get("pair.fingerprint.this"), model.Status?.Fingerprint ?? "", "Verify.This");
        Print(T.Format("pair.fingerprint.other", device.DisplayName), device.Fingerprint, "Verify.Other");
        if (BeamModel.IdentityChanged(device))
            body.Children.Add(new TextBlock { Text = T.Get("device.identityChanged.badge"), TextWrapping = TextWrapping.Wrap,
                Foreground = Palette.AmberText, Margin = new Thickness(0, 14, 0, 0) });

        var close = new Button { Content = T.Get("common.done"), MinWidth = 96, IsDefault = true, IsCancel = true }.Id("Verify.Done");
        close.Click += (_, _) => this.CloseSafely();
        var footer = new Border { Padding = new Thickness(24, 16, 24, 16),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x12, 0x80, 0x80, 0x80)),
            Child = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { close } } };
        DockPanel.SetDock(footer, Dock.Bottom);
        Content = new DockPanel { Children = { footer, body } };
    }
}
