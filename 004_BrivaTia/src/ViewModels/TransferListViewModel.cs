using System.Collections.ObjectModel;
using BrivaTia.Client;
using BrivaTia.Client.Resources;

namespace BrivaTia.ViewModels;

public enum TransferList { Active, Queued, Completed, NeedsAttention }

/// JobId-oriented grouping summary: how many recipients this
/// job has, how many delivered, how many are still open.
public sealed record JobSummary(string JobId, int Devices, int Delivered, int Open, bool AnyDelivered)
{
    /// <summary>
    /// Open and AnyDelivered are not used here. With Devices 3 and Delivered 2,
    /// "transfer.delivered" is formatted with 2 and 3.
    /// </summary>
    public string Text => Strings.Count("transfer.toDevices", Devices) + ", " + Strings.Format("transfer.delivered", Delivered, Devices);
}

public sealed class TransferListViewModel(TransferList kind) : ObservableObject
{
    public TransferList Kind { get; } = kind;
    /// <summary>
    /// NeedsAttention has no explicit arm and takes the default key.
    /// </summary>
    public string Title => Strings.Get(Kind switch { TransferList.Active => "transfers.active", TransferList.Queued => "transfers.queued", TransferList.Completed => "transfers.completed", _ => "transfers.attention" });
    public string EmptyText => Strings.Get(Kind switch { TransferList.Active => "empty.active", TransferList.Queued => "empty.queued", TransferList.Completed => "empty.completed", _ => "empty.attention" });
    public ObservableCollection<TransferItem> Items { get; } = [];
    public int Count => Items.Count;

    /// <summary>
    /// Count is computed from Items, so its change is raised only when ReplaceWith returns true.
    /// </summary>
    internal void Update(IReadOnlyList<TransferItem> items) { if (Items.ReplaceWith(items)) Raise(nameof(Count)); }
}
