/*
 * Desktop helpers that sit between the WPF user interface and the transfer model: picking files
 * and folders, choosing target devices, asking for a line of text and opening received folders.
 * ReceivedFolder subscribes to the model's TransferChanged event and opens Explorer once for each
 * completed inbound transfer that asks for it. SendTo builds a popup with one checkbox per known
 * device and passes the checked device ids and the paths to the service's SendToAsync through
 * BeamModel.Run. Every dialog has a static ForTests hook that, when set, replaces the real window.
 * Shared state is the process-wide set of opened transfer ids and the per-thread current chooser.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;

namespace BrivaTia.Main;

/// <summary>
/// A delegate ICommand.
/// </summary>
internal sealed class Command(Action action) : ICommand
{
    /// <summary>
    /// The accessors drop every handler because CanExecute never changes from true, so there is
    /// nothing to signal.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => action();
}

/// <summary>
/// Opens the destination folder of a completed inbound transfer, once per transfer.
/// </summary>
public static class ReceivedFolder
{
    /// <summary>
    /// Holds TransferId values for the life of the process and is shared by every model passed to
    /// Follow, so a transfer reported as Completed several times opens its folder only once.
    /// </summary>
    private static readonly HashSet<string> Opened = [];

    /// <summary>Replaces the opener in tests.</summary>
    internal static Action<string>? OpenForTests { get; set; }

    /// <summary>
    /// Each call adds another handler, so following the same model twice runs the check twice per
    /// event, but the shared set still limits each transfer to one open.
    /// </summary>
    public static void Follow(BeamModel model) => model.TransferChanged += transfer =>
    {
        // All three conditions must hold and Destination must be non-null; any other transfer
        // returns before its id is recorded, so a later qualifying event for it can still open.
        if (transfer is not { Direction: TransferDirection.Receive, State: TransferState.Completed, OpenFolder: true } ||
            transfer.Destination is not { } folder)
            return;
        // The id is recorded before the open is attempted, so a folder that is missing or fails to
        // open still counts as opened.
        lock (Opened)
            if (!Opened.Add(transfer.TransferId))
                return;
        // The test hook runs after the once-only check, so tests observe the same rule.
        if (OpenForTests is { } open) { open(folder); return; }
        // Quoting keeps a path with spaces as one Explorer argument; a missing folder is skipped
        // and any exception from starting the process is swallowed.
        try { if (Directory.Exists(folder)) System.Diagnostics.Process.Start("explorer.exe", $"\"{folder}\""); }
        catch { }
    };
}

/// <summary>
/// One chooser for «Send»: files or folders, as many as one selection holds, with a window to own the dialog.
/// </summary>
public static class FilePicker
{
    /// <summary>Replaces the dialog in tests.</summary>
    internal static Func<bool, IReadOnlyList<string>?>? ForTests { get; set; }

    /// <summary>The paths picked, or <c>null</c> if the dialog was cancelled.</summary>
    public static IReadOnlyList<string>? Choose(Window? owner, bool folder)
    {
        if (ForTests is { } pick) return pick(folder);
        if (folder)
        {
            // ShowDialog returns a nullable bool, so only an explicit true yields paths; false or
            // null both mean cancelled.
            var dialog = new OpenFolderDialog { Multiselect = true };
            return dialog.ShowDialog(owner) == true ? dialog.FolderNames : null;
        }
        var file = new OpenFileDialog { Multiselect = true, CheckFileExists = true };
        return file.ShowDialog(owner) == true ? file.FileNames : null;
    }

    /// <summary>
    /// What an incoming drop carries: the paths exactly as Windows hands them,
    /// files and folders alike, still unexpanded. <c>null</c> when no paths are present.
    /// </summary>
    public static IReadOnlyList<string>? Dropped(IDataObject data)
    {
        // Only the FileDrop format is read, and an empty array is reported as null rather than an
        // empty list.
        if (data.GetDataPresent(DataFormats.FileDrop) &&
            data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            return paths;
        return null;
    }
}

/// <summary>
/// A device chooser shown as a popup below its anchor. StaysOpen false closes it on any other click.
/// </summary>
public sealed class SendTo : Popup
{
    private readonly BeamModel _model;
    private readonly IReadOnlyList<string> _paths;
    private readonly List<(CheckBox Box, TrustedDevice Device)> _choices = [];
    private readonly Button _sendButton;
    /// <summary>
    /// Thread-static, so each UI thread tracks its own open chooser.
    /// </summary>
    [ThreadStatic] private static SendTo? t_current;

    /// <summary>The chooser now open on this thread.</summary>
    internal static SendTo? Current { get => t_current; private set => t_current = value; }

    /// <summary>
    /// The previous chooser is closed while it is still Current, so its Closed handler clears the
    /// field before the new popup takes its place.
    /// </summary>
    public static SendTo Open(BeamModel model, IReadOnlyList<string> paths, UIElement anchor)
    {
        // Only one chooser is open at a time.
        Current?.Close();
        var popup = new SendTo(model, paths) { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        Current = popup;
        popup.IsOpen = true;
        return popup;
    }

    private SendTo(BeamModel model, IReadOnlyList<string> paths)
    {
        _model = model;
        _paths = paths;
        StaysOpen = false;
        AllowsTransparency = true;

        // Clears Current only while this popup is still the current one, so a late close of an
        // older popup cannot clear a newer one.
        Closed += (_, _) => { if (ReferenceEquals(Current, this)) Current = null; };

        var layout = new StackPanel { Margin = new Thickness(16) };
        layout.Children.Add(new TextBlock { Text = T.Get("sendTo.title"), FontSize = 16, FontWeight = FontWeights.SemiBold,
                                            Margin = new Thickness(0, 0, 0, 10) });
        // Rows follow the order of model.Devices at construction time; devices added later appear
        // only in a newly opened chooser.
        foreach (var device in model.Devices)
        {
            var reach = Words.ReachOf(model.Service, device);
            var changed = BeamModel.IdentityChanged(device);
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = device.DisplayName });
            var status = new TextBlock
            {
                Text = changed ? T.Get("device.identityChanged.badge") : Words.Text(reach, device.DisplayName),
                FontSize = 12
            };
            status.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            body.Children.Add(status);

            var box = new CheckBox
            {
                Content = body,
                // A device whose identity changed cannot be chosen.
                IsEnabled = !changed,
                Margin = new Thickness(0, 4, 0, 4)
            }.Id($"SendTo.Device.{device.DeviceId}");
            // Every click re-evaluates whether Send may be pressed.
            box.Click += (_, _) => Update();
            _choices.Add((box, device));
            layout.Children.Add(box);
        }

        var note = new TextBlock { Text = T.Get("sendTo.note"), TextWrapping = TextWrapping.Wrap,
                                   FontSize = 12, Margin = new Thickness(0, 10, 0, 12) };
        note.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        layout.Children.Add(note);

        var cancel = new Button { Content = T.Get("common.cancel"), MinWidth = 80, IsCancel = true };
        cancel.Click += (_, _) => Close();
        // Send starts disabled because no box is checked yet.
        _sendButton = new Button { Content = T.Get("sendTo.send"), MinWidth = 80, Margin = new Thickness(8, 0, 0, 0),
                                   IsDefault = true, IsEnabled = false };
        _sendButton.SetResourceReference(StyleProperty, "AccentButtonStyle");
        _sendButton.Click += async (_, _) => await this.Send();

        layout.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
                                             HorizontalAlignment = HorizontalAlignment.Right,
                                             Children = { cancel, _sendButton } });

        var border = new Border { Child = layout, Width = 320, CornerRadius = new CornerRadius(8),
                                  BorderThickness = new Thickness(1), Margin = new Thickness(0, 4, 0, 0) };
        border.SetResourceReference(Border.BackgroundProperty, "FlyoutBackground");
        border.SetResourceReference(Border.BorderBrushProperty, "FlyoutBorderBrush");
        border.SetResourceReference(TextForeground.ForegroundProperty, "TextFillColorPrimaryBrush");
        Child = AutomationIds.Apply(border);
    }

    /// <summary>
    /// IsChecked is a nullable bool, so an indeterminate (null) box counts as unchecked.
    /// </summary>
    private void Update() => _sendButton.IsEnabled = _choices.Any(c => c.Box.IsChecked == true);

    /// <summary>The device rows in order, for tests.</summary>
    internal IReadOnlyList<(CheckBox Box, TrustedDevice Device)> Choices => _choices;

    /// <summary>
    /// Collects the checked devices in row order and closes the popup before the service call is
    /// awaited. With no device checked nothing is sent. Only the first chosen device's name is
    /// passed on: with three devices checked, BeamModel.Run receives the first row's DisplayName.
    /// </summary>
    internal async Task Send()
    {
        var chosen = _choices.Where(c => c.Box.IsChecked == true).Select(c => c.Device).ToList();
        Close();
        if (chosen.Count == 0) return;
        await BeamModel.Run(
            () => _model.Service.SendToAsync(chosen.Select(d => d.DeviceId).ToArray(), _paths),
            deviceName: chosen[0].DisplayName, actionName: "Send");
    }

    /// <summary>
    /// StaysOpen being false also closes the popup on an outside click; both paths raise Closed,
    /// which clears Current.
    /// </summary>
    public void Close() => IsOpen = false;
}

/// <summary>The inherited text foreground, set on a popup's root.</summary>
internal static class TextForeground
{
    /// <summary>
    /// An alias of TextElement.ForegroundProperty; setting it on the popup's root border makes the
    /// nested text inherit that foreground.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty;
}

/// <summary>
/// Chooses a single folder, starting at the given one when it exists.
/// </summary>
public static class FolderPicker
{
    /// <summary>Replaces the dialog in tests.</summary>
    internal static Func<string?, string?>? ForTests { get; set; }

    public static string? Choose(Window? owner, string? initial)
    {
        if (ForTests is { } pick) return pick(initial);
        // A starting folder that does not exist is replaced by null, leaving the dialog to pick
        // its own starting place.
        var dialog = new OpenFolderDialog { InitialDirectory = initial is { } d && Directory.Exists(d) ? d : null };
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }
}

/// <summary>
/// The one in-app text entry: a modal owned by the window that asks.
/// </summary>
public sealed class TextPrompt : Window
{
    private readonly TextBox _field;
    /// <summary>
    /// Set only by the Done button; closing through Cancel, Escape or the title bar leaves it
    /// false, so Ask returns null.
    /// </summary>
    private bool _done;

    /// <summary>Replaces the prompt in tests.</summary>
    internal static Func<string, string, string?>? ForTests { get; set; }

    /// <summary>The verdict: what was typed, or <c>null</c> when the prompt was cancelled.</summary>
    public static string? Ask(Window? owner, string title, string text)
    {
        // The test hook receives the title and the initial text and returns its own verdict.
        if (ForTests is { } ask) return ask(title, text);
        var prompt = new TextPrompt(title, text);
        // With an owner resolved the prompt centres on it; otherwise it keeps the CenterScreen
        // placement set in the constructor.
        if (WindowClosing.Owner(owner) is { } host)
            (prompt.Owner, prompt.WindowStartupLocation) = (host, WindowStartupLocation.CenterOwner);
        // Blocks until the prompt closes, after which the field's text is still readable.
        prompt.ShowDialog();
        return prompt._done ? prompt._field.Text : null;
    }

    private TextPrompt(string title, string text)
    {
        // Implicit styles match the exact type, so a Window subclass has to reference the Window
        // style explicitly to look like other windows.
        SetResourceReference(StyleProperty, typeof(Window));
        Title = title;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _field = new TextBox { Text = text, Margin = new Thickness(24, 22, 24, 22) };
        // The field has no visible label, so the title serves as its accessible name.
        AutomationProperties.SetName(_field, title);

        var cancel = new Button { Content = T.Get("common.cancel"), MinWidth = 96, IsCancel = true };
        var done = new Button { Content = T.Get("common.done"), MinWidth = 96,
                                IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
        done.SetResourceReference(StyleProperty, "AccentButtonStyle");
        // The flag is set before closing so that Ask sees it once ShowDialog returns.
        done.Click += (_, _) => { _done = true; this.CloseSafely(); };

        var bar = new Border
        {
            Child = new StackPanel
                { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                  Children = { cancel, done } },
            Padding = new Thickness(24, 16, 24, 16),
            Background = new SolidColorBrush(Color.FromArgb(0x12, 0x80, 0x80, 0x80))
        };
        // The bar is added first and docked to the bottom; the field, as the last child, fills the
        // remaining space.
        DockPanel.SetDock(bar, Dock.Bottom);

        Content = new DockPanel
        {
            Children =
            {
                bar,
                _field
            }
        };
        // Focusing and selecting the whole text on load lets typing replace the initial value at
        // once.
        Loaded += (_, _) => { _field.Focus(); _field.SelectAll(); };
    }
}
