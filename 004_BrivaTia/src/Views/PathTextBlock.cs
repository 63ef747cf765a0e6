using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrivaTia.Views;

// Middle trimming: keep the start and the end, so "One_People_Some_Nations_01.mkv"
// reads as the file it is.
internal sealed class PathTextBlock : Decorator
{
    private readonly TextBlock _text = new() { FontFamily = Ui.Monospace, FontSize = 13 };
    private string _path = "";

    public PathTextBlock() { Child = _text; }

    public string Path
    {
        get => _path;
        set
        {
            _path = value ?? "";
            ToolTip.SetTip(this, _path.Length > 0 ? _path : null);
            AutomationProperties.SetName(this, _path);
            _text.Text = _path;
            InvalidateMeasure();
        }
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var fitted = Fit(availableSize.Width);
        // Assign only on change, because setting the child's Text invalidates measure again.
        if (_text.Text != fitted) _text.Text = fitted;
        return base.MeasureOverride(availableSize);
    }

    // The longest keep-the-ends form that fits. Width grows with it, so the
    // answer is found by bisection rather than by shrinking one character at a time.
    private string Fit(double width)
    {
        // Unbounded width, paths under 8 characters and paths that already fit are shown whole.
        if (double.IsInfinity(width) || _path.Length < 8 || WidthOf(_path) <= width) return _path;
        int lo = 0, hi = _path.Length - 1;
        while (lo < hi)
        {
            var keep = (lo + hi + 1) / 2;
            if (WidthOf(Shortened(keep)) <= width) lo = keep; else hi = keep - 1;
        }
        // If nothing but the ellipsis fits, keep is 0 and the result is "…" alone.
        return Shortened(lo);
    }

    private string Shortened(int keep)
    {
        // A third goes to the head and the rest to the tail: keep 9 gives 3 characters, "…", then
        // 6.
        var head = keep / 3;
        var tail = keep - head;
        return _path[..head] + "…" + _path[^tail..];
    }

    private double WidthOf(string text) =>
        new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(_text.FontFamily, _text.FontStyle, _text.FontWeight, _text.FontStretch),
            _text.FontSize, null).WidthIncludingTrailingWhitespace;
}
