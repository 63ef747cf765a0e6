using System.Linq;
using BrivaTia.Foundation;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrivaTia.Views;

// A table: one header row, one row per item, divided by hairlines.
//
// Tables are the idiom for peers compared by attribute -- a device's name, OS, reach,
// fingerprint, pairing date, last use. A column may give each cell a status colour
// for its text, so a status reads straight down its column.
internal sealed class Table<T> : DockPanel where T : class
{
    // Width is a requested size; the widest column stretches to take what's left.
    //
    // BrushKey names a brush for the cell's text, so the status reads straight down its column.
    public sealed record Column(string Header, double Width, Func<T, string> Text, bool Monospace = false,
        Func<T, string>? BrushKey = null);

    private readonly IReadOnlyList<Column> _columns;

    public ListBox List { get; } = new() { Background = Brushes.Transparent };

    public Table(IReadOnlyList<Column> columns, double height, SelectionMode selection = SelectionMode.Single)
    {
        _columns = columns;

        // The header is built on the same column grid as every row, so headings line up with their
        // cells.
        var header = Cells(columns.Select(c => HeaderCell(c.Header)).ToList());
        header.Margin = new Thickness(9, 0, 9, 4);
        var rule = new Border { Height = 1 };
        Palette.Brush(rule, Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        var head = new StackPanel();
        head.Children.Add(header);
        head.Children.Add(rule);
        SetDock(head, Dock.Top);
        Children.Add(head);

        List.Height = height;
        List.SelectionMode = selection;
        List.Classes.Add("table");
        // Rows copy values into plain text blocks rather than binding them, so a recycled row
        // would keep showing another item's text.
        List.ItemTemplate = new FuncDataTemplate<T>((item, _) => item != null ? RowFor(item) : new TextBlock(),
            supportsRecycling: false);
        // With no horizontal scrolling, rows are held to the list's width, so the star column
        // stretches and long cells trim instead of scrolling.
        ScrollViewer.SetHorizontalScrollBarVisibility(List, ScrollBarVisibility.Disabled);
        Children.Add(List);
    }

    public IEnumerable<T>? Items { get => List.ItemsSource as IEnumerable<T>; set => List.ItemsSource = value; }

    /// <summary>
    /// Empty, never null, when the list has no selection collection.
    /// </summary>
    public IEnumerable<T> Selected => List.SelectedItems?.OfType<T>() ?? Array.Empty<T>();

    private static TextBlock HeaderCell(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Palette.Brush(block, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    private Grid RowFor(T item)
    {
        var cells = new List<Control>();
        foreach (var column in _columns)
        {
            var value = column.Text(item);
            var cell = new TextBlock
            {
                Text = value,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 8, 0),
                FontSize = 13,
            };
            if (column.Monospace) cell.FontFamily = Ui.Monospace;
            var key = column.BrushKey?.Invoke(item);
            if (key != null) Palette.Brush(cell, TextBlock.ForegroundProperty, key);
            // Empty cells get no tooltip.
            if (value.Length > 0) ToolTip.SetTip(cell, value);
            cells.Add(cell);
        }
        var grid = Cells(cells);
        // Screen readers hear the non-empty cells joined by ", ", with empty ones left out.
        AutomationProperties.SetName(grid, string.Join(", ", _columns.Select(c => c.Text(item)).Where(t => t.Length > 0)));
        return grid;
    }

    /// <summary>
    /// cells must hold one control per column, in column order, or indexing past the end throws.
    /// </summary>
    private Grid Cells(IReadOnlyList<Control> cells)
    {
        var grid = new Grid();
        // Fixed columns take the width the caller asked for; the widest one soaks up
        // whatever's left, and keeps a floor so it can't truncate to nothing.
        var stretch = 0;
        // The largest requested width wins the stretch, and on a tie the earlier column keeps it.
        for (var i = 1; i < _columns.Count; i++)
            if (_columns[i].Width > _columns[stretch].Width) stretch = i;

        for (var i = 0; i < _columns.Count; i++)
        {
            // The floor is the requested width, capped at 120: a 300 column may shrink to 120, and
            // an 80 column never below 80.
            grid.ColumnDefinitions.Add(i == stretch
                ? new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    { MinWidth = Math.Min(_columns[i].Width, 120) }
                : new ColumnDefinition(new GridLength(_columns[i].Width)));
            cells[i].VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cells[i], i);
            grid.Children.Add(cells[i]);
        }
        return grid;
    }
}
