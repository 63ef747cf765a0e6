/*
 * Builds one history card from a HistoryEntry: a preview, a title, a detail line, a destination
 * line, a status line and action buttons. The constructor computes the texts once with static
 * helpers from the entry's fields and then lays out the card. Open, Show in folder and Retry
 * buttons are added only when HistoryActions says they apply, and a "more" button is always last;
 * it opens a menu with Remove. Every action passes the entry, the service and the owner window to
 * HistoryActions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;
using BrivaTia.Settings;
using BrivaTia.Thumbnails;

namespace BrivaTia.History;

// One card of the History list: preview, title, detail line, destination,
// status, and the entry's actions.
public sealed class HistoryRow : Border
{
    private readonly IBeamService _service;
    /// <summary>
    /// Called each time an action runs, so the owner window is looked up at click time.
    /// </summary>
    private readonly Func<Window> _owner;
    private readonly StackPanel _buttons;

    public HistoryEntry Entry { get; }
    public PreviewImage Preview { get; }

    internal string TitleText { get; }
    internal string DetailText { get; }
    internal string StatusText { get; }
    internal IEnumerable<Button> Buttons => _buttons.Children.OfType<Button>();

    internal HistoryRow(HistoryEntry entry, IBeamService service, Func<Window> owner, ThumbnailService thumbnails)
    {
        _buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        Entry = entry;
        _service = service;
        _owner = owner;
        // A resource reference, so the card follows a style replaced at run time.
        SetResourceReference(StyleProperty, "Card");
        Padding = new Thickness(12, 10, 16, 10);
        Margin = new Thickness(0, 0, 0, 6);

        Preview = new PreviewImage(40) { Thumbnails = thumbnails, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top };
        Preview.ShowEntry(entry);

        // Stored so the automation name and internal callers use the same strings the card shows.
        TitleText = Title(entry);
        DetailText = Detail(entry);
        StatusText = Status(entry);

        var title = new TextBlock { Text = TitleText, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        var detail = new TextBlock { Text = DetailText, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        detail.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        // Null for a received entry with no destination; the label is then left empty.
        var where = Where(entry);
        var whereLabel = new TextBlock { Text = where, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = where };
        whereLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        var status = new TextBlock { Text = StatusText, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // Failed entries use the critical brush; every other state uses the primary text brush.
        status.SetResourceReference(TextBlock.ForegroundProperty, entry.State == TransferState.Failed ? "SystemFillColorCriticalBrush" : "TextFillColorPrimaryBrush");

        FillButtons();

        // Preview and buttons are docked before the text stack, so the text takes the remaining
        // width.
        var layout = new DockPanel();
        DockPanel.SetDock(Preview, Dock.Left);
        layout.Children.Add(Preview);
        DockPanel.SetDock(_buttons, Dock.Right);
        layout.Children.Add(_buttons);
        var text = new StackPanel();
        text.Children.Add(title);
        text.Children.Add(detail);
        text.Children.Add(whereLabel);
        text.Children.Add(status);
        layout.Children.Add(text);
        Child = layout;
        AutomationProperties.SetName(this, $"{TitleText}, {DetailText}, {StatusText}");
    }

    private void FillButtons()
    {
        // Each button's left margin is zero only when it is the first child, so the buttons are
        // spaced evenly whichever ones appear.
        if (HistoryActions.OpenTarget(Entry) is not null)
        {
            var openButton = AddAction(T.Get("history.open"), () => HistoryActions.Open(Entry, _owner()), "History.Open");
            // Entries that do not open safely get a help tooltip on Open.
            if (!HistoryActions.OpensSafely(Entry)) openButton.ToolTip = T.Get("history.open.reveal.help");
        }

        if (HistoryActions.Showable(Entry) is not null)
            AddAction(T.Get("history.showInFolder"), () => HistoryActions.Show(Entry, _owner()), "History.Show");

        if (HistoryActions.CanRetry(Entry, _service))
            AddAction(T.Get("history.retry"), () => HistoryActions.RetryAsync(Entry, _service, _owner()), "History.Retry");

        // The "more" button is always added, even when no action applies; its margin follows the
        // same first-child rule.
        var more = AutomationIds.Id(new Button
        {
            Content = new TextBlock { Text = "\uE712", Style = Ui.IconStyle, FontSize = 14 },
            Padding = new Thickness(8, 4, 8, 4),
            ToolTip = T.Get("TitleBar_More"),
            Margin = new Thickness(_buttons.Children.Count == 0 ? 0 : 8, 0, 0, 0)
        }, "History.More");
        AutomationProperties.SetName(more, T.Get("TitleBar_More"));
        // A new menu is built on every click.
        more.Click += (_, _) => Menu(more).IsOpen = true;
        _buttons.Children.Add(more);
    }

    private Button AddAction(string text, Action action, string automationId)
    {
        var button = AutomationIds.Id(new Button
        {
            Content = text,
            Margin = new Thickness(_buttons.Children.Count == 0 ? 0 : 8, 0, 0, 0)
        }, automationId);
        button.Click += (_, _) => action();
        _buttons.Children.Add(button);
        return button;
    }

    internal ContextMenu Menu(UIElement anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        var remove = AutomationIds.Id(new MenuItem
        {
            Header = T.Get("history.remove"),
            ToolTip = T.Get("history.remove.help")
        }, "History.Remove");
        // The removal task is discarded; HistoryActions handles the outcome.
        remove.Click += (_, _) => _ = RemoveAsync();
        menu.Items.Add(remove);
        return menu;
    }

    internal Task RemoveAsync() => HistoryActions.RemoveAsync(Entry, _service, _owner());

    // A text or link shows its excerpt when it has one; otherwise a generic
    // description.
    private static string Title(HistoryEntry entry) => entry.Kind switch
    {
        HistoryKind.Text => entry.TextExcerpt is { Length: > 0 } text
            ? Excerpt(text)
            : T.Format("history.text.size", Words.Size(entry.TotalBytes)),
        HistoryKind.Link => entry.TextExcerpt is { Length: > 0 } link
            ? Excerpt(link)
            : T.Get("history.kind.link"),
        _ => entry.DisplayName is { Length: > 0 } name
            ? name
            : T.Count("transfer.items", Math.Max(1, entry.ItemCount))
    };

    private static string Excerpt(string text)
    {
        // Splitting on a null separator splits on whitespace, so newlines and runs of spaces
        // become single spaces, e.g. "a\n\n  b" becomes "a b"; the result is cut to its first 80
        // characters without an ellipsis.
        var single = string.Join(" ", text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        return single.Length <= 80 ? single : single[..80];
    }

    // What · size · who · date — the card's detail line.
    private static string Detail(HistoryEntry entry)
    {
        var parts = new List<string>();
        // The kind label is added only when the title is an excerpt; otherwise the title already
        // names the kind.
        if (entry.Kind is HistoryKind.Text or HistoryKind.Link && entry.TextExcerpt is { Length: > 0 })
            parts.Add(T.Get(entry.Kind == HistoryKind.Text ? "history.kind.text" : "history.kind.link"));
        var type = TypeText(entry);
        if (type is { Length: > 0 }) parts.Add(type);
        // The size is added only for files with a known nonzero size; texts show their size in the
        // title instead.
        if (entry.Kind == HistoryKind.Files && entry.TotalBytes > 0) parts.Add(Words.Size(entry.TotalBytes));
        // Only received entries name the device here; sent entries name it in the destination
        // line.
        if (entry.Direction == TransferDirection.Receive) parts.Add(T.Format("transfer.from", entry.DeviceName));
        parts.Add(Words.Date(entry.Ended));
        return string.Join(", ", parts);
    }

    // "PNG image", not the bare name; several items are counted instead.
    private static string TypeText(HistoryEntry entry)
    {
        if (entry.Kind != HistoryKind.Files) return "";
        // The larger of the two counts is used; example: ItemCount 0 with 3 listed items gives the
        // count text for 3.
        var count = Math.Max(entry.ItemCount, entry.Items.Count);
        if (count > 1)
            return T.Count("transfer.items", count);
        if (entry.Files is { Count: 1 } files)
            return FileIcons.TypeName(files[0].Name, files[0].IsFolder);
        // With no single file record, the first name from HistoryFilter.Names is used, or "" if
        // there is none, and the folder flag comes from the category.
        return FileIcons.TypeName(HistoryFilter.Names(entry).FirstOrDefault() ?? "", entry.Category == HistoryCategory.Folders);
    }

    private static string? Where(HistoryEntry entry) =>
        entry.Direction == TransferDirection.Receive
            ? entry.Destination is { Length: > 0 } destination ? T.Format("history.savedIn", destination) : null
            : T.Format("transfer.to", entry.DeviceName);

    private static string Status(HistoryEntry entry)
    {
        // Any state other than Completed or Cancelled gets failure text, from the entry's error
        // when it has one.
        var state = entry.State switch
        {
            TransferState.Completed => T.Get("history.status.completed"),
            TransferState.Cancelled => T.Get("history.status.cancelled"),
            _ => entry.Error is { } error ? ErrorText.For(error, entry.DeviceName) : T.Get("history.status.failed")
        };
        var parts = new List<string> { state };
        // Received files that did not fail but are not verified get a not-verified note.
        if (entry.Kind == HistoryKind.Files && entry.Direction == TransferDirection.Receive && !entry.Verified && entry.State != TransferState.Failed)
            parts.Add(T.Get("history.notVerified"));
        // Missing is shown only if every file record is marked absent and no local path exists on
        // disk when the row is built; an entry with no file records never shows it.
        if (entry.Kind == HistoryKind.Files && entry.Files.Count > 0
            && entry.Files.All(file => !file.Exists)
            && !entry.LocalPaths.Any(path => File.Exists(path) || Directory.Exists(path)))
            parts.Add(T.Get("history.file.missing"));
        return string.Join(", ", parts);
    }
}
