using System.Windows;
using BrivaTia.Client;
using BrivaTia.Foundation;

namespace BrivaTia.Model;

/// <summary>
/// A new identity for this PC: after the core reports its key missing (<see cref="StartNewAsync"/>,
/// the core banner), or on purpose from Settings → Privacy (<see cref="ResetAsync"/>). Both ask
/// first whether the trusted devices are kept; Cancel does nothing.
/// </summary>
public static class IdentityReset
{
    public static async Task StartNewAsync(BeamModel model, Window? owner)
    {
        if (Ask(owner, "identity.new.title", "identity.new.text", "identity.new.confirm") is not { } keep) return;
        await BeamModel.Run(() => model.Service.StartWithNewIdentityAsync(keep), owner);
        model.Raise();
    }

    public static async Task ResetAsync(BeamModel model, Window? owner)
    {
        if (Ask(owner, "reset.title", "reset.text", "reset.confirm") is not { } keep) return;
        IdentityResetResult? result = null;
        await BeamModel.Run(async () => result = await model.Service.ResetIdentityAsync(keep), owner);
        model.Raise();
        if (result is null) return;
        var text = T.Format("reset.done", Words.ShortFingerprint(result.Fingerprint));
        if (result.CleanupError is { } cleanup) text += Environment.NewLine + Environment.NewLine + T.Format("reset.cleanupFailed", cleanup);
        MessageDialog.Show(owner, text, "BrivaTia", icon: MessageBoxImage.Information);
    }

    /// <summary>Keep the devices (true), start without them (false), or cancel (null).</summary>
    private static bool? Ask(Window? owner, string title, string text, string confirm) =>
        MessageDialog.Ask(owner, T.Get(title), T.Get(text) + Environment.NewLine + Environment.NewLine + T.Get("reset.keepText"),
                MessageBoxImage.Warning, MessageBoxResult.Cancel,
                (T.Get("reset.keepDevices"), MessageBoxResult.Yes), (T.Get(confirm), MessageBoxResult.No),
                (T.Get("common.cancel"), MessageBoxResult.Cancel)) switch
        {
            MessageBoxResult.Yes => true,
            MessageBoxResult.No => false,
            _ => null,
        };
}
