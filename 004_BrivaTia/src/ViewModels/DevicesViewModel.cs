using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;

namespace BrivaTia.ViewModels;

/// <summary>This computer's own identity, for being compared at a glance.</summary>
public sealed record ThisComputerItem(string Name, string Fingerprint, string ReachText);

/// <summary>The devices, and the identity of this computer.</summary>
public sealed class DevicesViewModel : ObservableObject
{
    /// <summary>Who this app is acting as - its own fingerprint, and how it currently reaches people.</summary>
    public ThisComputerItem ThisComputer { get => _thisComputer; private set => Set(ref _thisComputer, value); }
    /// <summary>
    /// Until the first Update this shows the machine name, an empty fingerprint and the toolbar's
    /// off text.
    /// </summary>
    private ThisComputerItem _thisComputer
        = new(Environment.MachineName, "", Strings.Get("status.toolbar.off"));

    public ObservableCollection<DeviceItem> Trusted { get; } = new();
    public ObservableCollection<NearbyItem> Nearby { get; } = new();

    private bool _showsNearby;
    public bool ShowsNearby { get => _showsNearby; private set => Set(ref _showsNearby, value); }
    public bool HasDevices => Trusted.Count > 0;

    private object? _selected;
    public object? Selected { get => _selected; set => Set(ref _selected, value); }
    /// <summary>
    /// Null when this computer is selected or nothing is.
    /// </summary>
    public DeviceItem? SelectedDevice => Selected as DeviceItem;

    /// <summary>
    /// Rebuild every collection from one readout.
    /// </summary>
    internal void Update(BeamStatus status,
        IReadOnlyList<TrustedDevice> devices, IReadOnlyList<NearbyDevice> nearby, IReadOnlyList<TransferInfo> transfers,
        System.Func<string, DeviceReachability> reachability, IReadOnlyDictionary<string, ConnectUpdate>? connections = null)
    {
        // This must be assigned before the selection is restored at the end, which re-points a
        // selected ThisComputerItem at this new instance. An empty or missing device name falls
        // back to the machine name, and a missing status gives an empty fingerprint.
        ThisComputer = new ThisComputerItem(
            string.IsNullOrEmpty(status?.DeviceName) ? Environment.MachineName : status!.DeviceName,
            status?.Fingerprint ?? "",
            ThisComputerReach(status));

        // Sorted by name in the current culture, ignoring case, so "bob" still comes after
        // "Alice".
        var trusted = devices
            .Select(d => Item(d, transfers, reachability, connections))
            .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // ReplaceWith's result decides whether HasDevices is announced below. HasDevices is
        // computed from Trusted and has no setter, so nothing else raises it.
        var changed = Trusted.ReplaceWith(trusted);

        // Nearby devices that already map to a trusted device are left out, so a paired device is
        // listed under Trusted and not again here.
        Nearby.ReplaceWith(
            nearby.Where(n => n.TrustedDeviceId is null)
                  .Select(n => new NearbyItem(n.ShortId, n.Name)).ToList());

        // With no status, the nearby section stays hidden.
        ShowsNearby = status?.LanVisible ?? false;
        // Skipped when the trusted list came out the same, so an unchanged readout raises nothing
        // for HasDevices.
        if (changed) Raise(nameof(HasDevices));

        // Keep the selection pointed at the same thing rather than at a stale copy of it. A device that no longer
        // exists leaves nothing selected.
        if (Selected is DeviceItem chosen)
            Selected = Trusted.FirstOrDefault(d => d.Id == chosen.Id);
        else if (Selected is ThisComputerItem)
            Selected = ThisComputer;
    }

    private static DeviceItem Item(TrustedDevice d, IReadOnlyList<TransferInfo> transfers,
        System.Func<string, DeviceReachability> reachability, IReadOnlyDictionary<string, ConnectUpdate>? connections)
    {
        // Queued counts only this device's transfers whose state falls in the Queued list. Those
        // to other devices and those in other states are not counted.
        return new DeviceItem(
            Id: d.DeviceId, Name: d.DisplayName, OsText: OsText(d.Os), Reach: ReachOf(reachability(d.DeviceId)),
            Waiting: transfers.Count(t => t.DeviceId == d.DeviceId && TransfersViewModel.ListOf(t.State) == TransferList.Queued),
            Fingerprint: d.Fingerprint, PairedOn: d.PairedOn, LastConnected: d.LastConnected)
        {
            // Any receive policy other than Auto or Default is shown as Ask. An
            // empty seen address is turned into null, so it is not shown as a blank value.
            IdentityChanged = IdentityChangedOf(d),
            SeenFingerprint = d.Mismatch?.Fingerprint,
            SeenAddress = d.Mismatch?.Address is { Length: > 0 } a ? a : null,
            CanConnectNow = d.CanConnectNow,
            ReceivePolicy = d.ReceivePolicy is ReceivePolicy.Auto or ReceivePolicy.Default ? d.ReceivePolicy : ReceivePolicy.Ask,
            ReceiveDir = d.ReceiveDir,
            Addresses = d.Addresses,
            // The latest attempt to reach this device, when one is in flight or has just finished. Looked up by
            // device, so a progress line arriving for someone else's row can never reach this one.
            Connection = connections is not null && connections.TryGetValue(d.DeviceId, out var conn) ? conn : null,
        };
    }

    /// <summary>
    /// Whether the device's stored identity no longer matches the one it showed - the only thing that lets this app
    /// say the device's identity has changed, rather than that it cannot be reached or cannot be trusted.
    /// </summary>
    public static bool IdentityChangedOf(TrustedDevice device) =>
        device.LastStatus == LastStatus.IdentityMismatch || device.Mismatch is not null;

    /// <summary>How a device is reached, from the reachability the core reported for it.</summary>
    public static Reach ReachOf(DeviceReachability reachability) => reachability.State switch
    {
        Reachability.LocalDirect => Reach.LocalDirect,
        Reachability.InternetDirect => Reach.InternetDirect,
        Reachability.NotReachable => Reach.NotReachable,
        _ => Reach.Checking,
    };

    /// <summary>The row's status text - names the device rather than an opaque <c>ready</c>.</summary>
    public static string ReachText(Reach reach, string device = "") => reach switch
    {
        Reach.LocalDirect => Strings.Get("status.localDirect"),
        Reach.InternetDirect => Strings.Get("status.internetDirect"),
        Reach.Checking => Strings.Format("state.checking", device),
        _ => Strings.Get("status.notReachable"),
    };

    /// <summary>The tooltip on a row's status - what the badge means and how to get it back.</summary>
    public static string ReachHelp(Reach reach) => Strings.Get(reach switch
    {
        Reach.LocalDirect => "status.localDirect.help",
        Reach.InternetDirect => "status.internetDirect.help",
        _ => "status.notReachable.help",
    });

    /// <summary>This computer's own reachability, short for a toolbar cell.</summary>
    public static string ThisComputerReach(BeamStatus? status) =>
        Strings.Get(status?.InternetReachable == true ? "status.toolbar.internet"
                : status?.LanVisible == true ? "status.toolbar.local"
                : "status.toolbar.off");

    /// <summary>The platform, as a name rather than the key it is sent as.</summary>
    public static string OsText(string? os) => os switch
    {
        "macos" => "macOS", "windows" => "Windows", "linux" => "Linux", _ => "",
    };
}
