/*
 * Shows a message dialog and returns the chosen answer as a task, plus two helpers that make
 * flyouts open below their control. AskAsync builds the window from DialogKit parts: an optional
 * icon beside the heading, the message text, and a right-aligned wrapping row of buttons in the
 * footer. A TaskCompletionSource carries the answer. Each button's click and the window's Closed
 * event try to complete it, and the first one wins. ShowAsync is the one-button notice built on
 * AskAsync.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using BrivaTia.Views;

namespace BrivaTia.Foundation;

public enum MessageBoxImage { None, Information, Warning, Question, Error }

public enum MessageBoxResult { None, OK, Cancel, Yes, No }

public enum MessageBoxButton { OK }

/// <summary>A question or a notice in the dialogs' one look, answered by one of its buttons.</summary>
public static class MessageDialog
{
    /// <summary>
    /// Without a default, closing the window answers None, and only a button whose result is None
    /// becomes the cancel button.
    /// </summary>
    public static Task<MessageBoxResult> AskAsync(Window? owner, string heading, string text, MessageBoxImage image,
        params (string Label, MessageBoxResult Result)[] buttons) =>
        AskAsync(owner, heading, text, image, MessageBoxResult.None, buttons);

    /// <summary>The first button is the primary one; closing the window answers <paramref name="defaultResult"/>.</summary>
    public static Task<MessageBoxResult> AskAsync(Window? owner, string heading, string text, MessageBoxImage image,
        MessageBoxResult defaultResult, params (string Label, MessageBoxResult Result)[] buttons)
    {
        // TrySetResult is used throughout because a click completes the task and then closes the
        // window, whose Closed handler tries again; that second attempt is ignored.
        var answer = new TaskCompletionSource<MessageBoxResult>();
        var window = new Window();
        DialogKit.Prepare(window, heading);
        var body = DialogKit.Column();
        var top = new DockPanel();
        if (Glyph(image) is { } glyph)
        {
            var icon = Ui.Icon(glyph, 24, image == MessageBoxImage.Warning ? "SystemFillColorCautionBrush" : null);
            icon.Margin = new(0, 0, 12, 0);
            icon.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(icon, Dock.Left);
            top.Children.Add(icon);
        }
        top.Children.Add(DialogKit.Heading(heading));
        body.Children.Add(top);
        body.Children.Add(DialogKit.Line(text));
        var row = buttons.Select((b, i) =>
        {
            // The first button gets the accent look and answers Enter. Its own action is empty
            // because the Click handler below sets the answer.
            var button = i == 0 ? DialogKit.Accent(b.Label, () => { }) : DialogKit.Plain(b.Label, () => { });
            button.IsDefault = i == 0;
            // Escape triggers the button that answers the same as closing the window, so both ways
            // give one result.
            button.IsCancel = b.Result == defaultResult;
            button.Click += (_, _) => { answer.TrySetResult(b.Result); window.Close(); };
            return button;
        }).ToArray();
        // The buttons wrap onto a second line when they are wider than the dialog, so none is cut off.
        var footer = DialogKit.Footer(out var footerRow);
        var wrap = new WrapPanel { ItemSpacing = 8, LineSpacing = 8, HorizontalAlignment = HorizontalAlignment.Right, ItemsAlignment = WrapPanelItemsAlignment.End };
        wrap.Children.AddRange(row);
        DockPanel.SetDock(wrap, Dock.Right);
        footerRow.Children.Add(wrap);
        window.Content = DialogKit.Layout(body, footer);
        window.Closed += (_, _) => answer.TrySetResult(defaultResult);
        DialogKit.Present(window, owner);
        return answer.Task;
    }

    /// <summary>
    /// The notice has one close button that answers OK, and closing the window also answers OK.
    /// </summary>
    public static Task<MessageBoxResult> ShowAsync(Window? owner, string text, string caption, MessageBoxButton button,
        MessageBoxImage image) =>
        AskAsync(owner, caption, text, image, MessageBoxResult.OK, (Client.Resources.Strings.Get("common.close"), MessageBoxResult.OK));

    /// <summary>
    /// None maps to null, so no icon is added.
    /// </summary>
    static string? Glyph(MessageBoxImage image) => image switch
    {
        MessageBoxImage.Information => Icons.Info,
        MessageBoxImage.Warning => Icons.Filled.Warning,
        MessageBoxImage.Question => Icons.QuestionCircle,
        MessageBoxImage.Error => Icons.ErrorCircle,
        _ => null,
    };
}

/// <summary>Menus and flyouts that drop down from the control that opens them.</summary>
public static class MenuPlacement
{
    public static MenuFlyout DropDown(MenuFlyout flyout, Control anchor)
    {
        flyout.Placement = PlacementMode.BottomEdgeAlignedLeft;
        return flyout;
    }

    public static void ShowDropDown(Flyout flyout, Control anchor)
    {
        flyout.Placement = PlacementMode.BottomEdgeAlignedLeft;
        flyout.ShowAt(anchor);
    }
}
