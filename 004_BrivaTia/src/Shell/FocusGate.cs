using BrivaTia.Client;
using BrivaTia.ViewModels;

namespace BrivaTia.Shell;

/// <summary>
/// Decides which window the process shows at start and whether raising a
/// window waits on the core.
/// </summary>
public static class FocusGate
{
    public static bool IsHolding => Holding();

    /// <summary>Settable so other code can decide whether raising is held.</summary>
    public static Func<bool> Holding { get; set; } = () => false;

    /// <summary>
    /// These are the phases in which the core is up or coming up. ReadyToShow covers Idle and
    /// Failed instead.
    /// </summary>
    public static bool Holds(CorePhase phase) => phase is CorePhase.Ready or CorePhase.Reconnecting or CorePhase.Starting or CorePhase.Restarting;

    /// <summary>What the process is asked to show, before the core has answered.</summary>
    public static StartupWindow AtStart(string command, bool trayKeepsIt) => command switch
    {
        "settings" => StartupWindow.Settings,
        "background" => trayKeepsIt ? StartupWindow.None : StartupWindow.WhenReady,
        _ => StartupWindow.Show,
    };

    public static bool ReadyToShow(CorePhase phase) => phase == CorePhase.Idle || phase == CorePhase.Failed;
}
