/*
 * Shows why the core isn't running: a progress bar while it is on its way, and a caution icon with
 * a retry button once it has failed or mismatched. Update reads the model's Core phase and
 * CoreError and rebuilds the whole panel each time, replacing Content and the two button
 * properties. The constructor runs it once, and later refreshes come from whoever calls Update.
 * LogFile and ShowLog are static delegates, so the log's path and how it is opened can be swapped
 * without changing the page.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using BrivaTia.Platform;
using BrivaTia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrivaTia.Views;

/// <summary>The face while the core isn't running.</summary>
public sealed class CoreStatePage : ContentControl {
    readonly MainViewModel _model;

    public CoreStatePage(MainViewModel model) {
        _model = model;
        Focusable = false;
        Update();
    }

    /// <summary>
    /// The phase the current content was built for, read back after Update.
    /// </summary>
    public CorePhase Phase { get; private set; }
    public Button? TryAgainButton { get; private set; }
    public Button? LogButton { get; private set; }

    /// <summary>
    /// Read again on every Update, so the path is checked each time the panel is rebuilt.
    /// </summary>
    public static Func<string> LogFile { get; set; } = () => LinuxHost.BeamPaths.CoreLog;

    public static Func<TopLevel?, string, Task> ShowLog { get; set; } = FileManager.ShowItemAsync;

    public void Update() {
        Phase = _model.Core;
        var (header, text) = ErrorText.Of(Phase, _model.CoreError);
        var panel = new StackPanel {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 420,
            Margin = new Thickness(32),
            Spacing = 8
        };
        panel.Classes.Add("core");
        // Reset before building, so after leaving a failed phase these no longer point at buttons
        // that are gone.
        TryAgainButton = null;
        LogButton = null;

        switch (Phase) {
            // Failed and Mismatched share the caution icon; every other phase, including any added
            // later, gets the progress bar.
            case CorePhase.Failed or CorePhase.Mismatched:
                var mark = Ui.Icon("\uF882", 32, "SystemFillColorCautionBrush", fillWhenMonochrome: true);
                mark.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                panel.Children.Add(mark);
                break;
            default:
                var bar = new ProgressBar {
                    Width = 200, Height = 4, MinHeight = 4,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    IsIndeterminate = !ReducedMotion.IsOn
                };
                Palette.Brush(bar, ProgressBar.ForegroundProperty, "BeamFillBrush");
                Avalonia.Automation.AutomationProperties.SetName(bar, text);
                panel.Children.Add(bar);
                break;
        }

        if (header != null)
            panel.Children.Add(new TextBlock {
                Text = header, FontSize = 20, FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap
            });

        var subtitle = new TextBlock {
            Text = text,
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        Palette.Brush(subtitle, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        panel.Children.Add(subtitle);

        var failed = Phase is CorePhase.Mismatched or CorePhase.Failed;
        if (failed) {
            // Prominent exactly when there's no other way forward.
            TryAgainButton = Ui.Button(
                Strings.Get("transfer.retry"),
                () => TryAgainAsync(),
                primary: true);

            // Only when the log file is there.
            var log = LogFile();
            // Mismatched never gets a log button; Failed gets one only when the log file exists at
            // that moment.
            if (Phase == CorePhase.Failed && File.Exists(log))
                LogButton = Ui.Button(
                    Strings.Get("core.openLog"),
                    () => _ = ShowLog(TopLevel.GetTopLevel(this), log),
                    "\uF42F");

            var buttons = Ui.Buttons(TryAgainButton, LogButton);
            buttons.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            buttons.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(buttons);
        }
        // Announced exactly once, here — the heading is this one sentence's.
        Avalonia.Automation.AutomationProperties.SetName(panel,
            header == null ? text : header + ". " + text);
        Content = panel;
    }

    async System.Threading.Tasks.Task TryAgainAsync() {
        // Disabled so a second press can't start another retry while this one runs; it is not
        // re-enabled here, and the next Update builds a new button anyway.
        if (TryAgainButton is not null)
            TryAgainButton.IsEnabled = false;
        await _model.TryAgainAsync();
    }
}
