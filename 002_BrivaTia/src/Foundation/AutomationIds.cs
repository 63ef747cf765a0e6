using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace BrivaTia.Foundation;

/// <summary>
/// Automation ids for UI tests and screen readers: <see cref="Id{T}"/> names one element, and
/// <see cref="Apply{T}"/> names every unnamed control below an element after its text
/// ("{nearest id}.{string key}"). Plain statics, for <c>using static</c>; the extension forms are
/// in <see cref="AutomationIdExtensions"/>.
/// </summary>
public static class AutomationIds
{
    public static T Id<T>(T element, string id) where T : DependencyObject
    {
        AutomationProperties.SetAutomationId(element, id);
        return element;
    }

    public static T Apply<T>(T element) where T : DependencyObject
    {
        Walk(element, AutomationProperties.GetAutomationId(element) is { Length: > 0 } own ? own : "App");
        return element;
    }

    private static void Walk(DependencyObject element, string scope)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(element).OfType<DependencyObject>())
        {
            var id = AutomationProperties.GetAutomationId(child);
            if (string.IsNullOrEmpty(id) && child is Control && Text(child) is { Length: > 0 } text)
                AutomationProperties.SetAutomationId(child, id = scope + "." + Key(text));
            Walk(child, string.IsNullOrEmpty(id) ? scope : id);
        }
    }

    /// <summary>What a control says: its accessible name, or its text content or header.</summary>
    private static string? Text(DependencyObject control) =>
        AutomationProperties.GetName(control) is { Length: > 0 } name ? name
        : control switch
        {
            HeaderedItemsControl { Header: string header } => header,
            ContentControl { Content: string content } => content,
            ContentControl { Content: TextBlock { Text: var text } } => text,
            _ => null
        };

    /// <summary>The string key the text came from, or the text with only letters and digits kept.</summary>
    private static string Key(string text) =>
        T.KeyOf(text) ?? new string(text.Where(char.IsLetterOrDigit).ToArray());
}

/// <summary>The extension forms of <see cref="AutomationIds"/>, and two small builders.</summary>
public static class AutomationIdExtensions
{
    public static T Id<T>(this T element, string id) where T : DependencyObject => AutomationIds.Id(element, id);
    public static T Apply<T>(this T element) where T : DependencyObject => AutomationIds.Apply(element);

    /// <summary>Runs <paramref name="action"/> on the element and returns it, for use inside initializers.</summary>
    public static T Also<T>(this T element, Action<T> action)
    {
        action(element);
        return element;
    }

    /// <summary>The panel inside the shared scrolling body.</summary>
    public static ScrollViewer Scrolling(this Panel panel) => Ui.Scrolling(panel);
}
