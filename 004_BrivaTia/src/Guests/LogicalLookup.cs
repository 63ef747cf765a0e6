using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace BrivaTia.Guests;

/// <summary>
/// Returns null when nothing matches. String equality is ordinal, so ids must match exactly, case
/// included.
/// </summary>
internal static class LogicalLookup
{
    /// <summary>First logical descendant under <paramref name="root"/> of type <typeparamref name="TControl"/>
    /// whose automation id is <paramref name="id"/>.</summary>
    public static TControl? GetLogicalDescendant<TControl>(this Control root, string id) where TControl : Control
        => root.GetLogicalDescendants()
               .OfType<TControl>()
               .FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id);
}
