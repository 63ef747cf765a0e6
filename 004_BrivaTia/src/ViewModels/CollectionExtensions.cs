using System.Collections.ObjectModel;

namespace BrivaTia.ViewModels;

/// <summary>
/// Small helpers for mirroring a Core event into an observable
/// collection.
/// </summary>
public static class CollectionExtensions
{
    /// <summary>
    /// Makes <paramref name="collection"/> hold exactly <paramref name="items"/>.
    /// Returns whether anything changed.
    /// </summary>
    /// <remarks>
    /// Every rebuild is a Clear/Add burst and every Add is a CollectionChanged
    /// the list views observe -- so the comparison comes first, and the
    /// common case (an event that changed nothing this board shows) costs
    /// one SequenceEqual.
    /// </remarks>
    public static bool ReplaceWith<T>(this ObservableCollection<T> collection,
                                      IReadOnlyList<T> items)
    {
        // The comparison is ordered and uses default equality, so the same items in a new order
        // still rebuild.
        if (collection.SequenceEqual(items)) return false;
        // One Reset, then one Add per item. Three items raise four notifications.
        collection.Clear();
        foreach (var item in items) collection.Add(item);
        return true;
    }
}
