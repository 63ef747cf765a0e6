/*
 * Copies the service's last report into the view model's properties. CanSend and Changed are
 * raised last, so the tray and the devices page see state that is already fully updated. The tray
 * state picks the busiest activity: sending, then receiving, then waiting (something queued or
 * waiting for a device), and otherwise idle.
 */
using BrivaTia.Client;
using BrivaTia.Shell;

namespace BrivaTia.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>Reads what the service last reported into what the window shows. UI thread only.</summary>
    private void Refresh()
    {
        var activity = _service.Activity;
        var status = _service.Status;
        Core = PhaseOf(_service.State);
        CoreError = _service.CoreError;
        Tray = activity.Sending > 0 ? TrayState.Sending
            : activity.Receiving > 0 ? TrayState.Receiving
            : activity.Queued > 0 || activity.State == ActivityState.WaitingForDevice ? TrayState.Waiting
            : TrayState.Idle;
        ThisComputerStatus = DevicesViewModel.ThisComputerReach(status);
        Devices.Update(status, _service.Devices, _service.Nearby, _service.Transfers, _service.GetReachability, _service.Connections);
        Transfers.Update(_service.Transfers, _service.Jobs);
        Raise(nameof(CanSend));
        Changed?.Invoke();
    }
}
