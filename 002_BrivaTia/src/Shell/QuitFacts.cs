using System;
using System.Threading.Tasks;
using BrivaTia.Client;
using BrivaTia.Model;
using BrivaTia.Pairing;

namespace BrivaTia.Shell;

/// <summary>
/// What a quit would interrupt - counts and flags only.
/// <c>None</c> is the fail-open value.
/// </summary>
public sealed record QuitFacts(
    int Active,
    int Queued,
    int Offers,
    int Guests,
    bool WouldInterrupt,
    bool Pairing = false)
{

    /// <summary>Reads the service's quit check into facts.</summary>
    public static QuitFacts From(QuitCheck check) => new(
        check.ActiveTransfers.Count, check.Queued, check.OffersWaiting, check.GuestSessions,
        check.WouldInterrupt);

    /// <summary>
    /// Asks the running service before shutdown. Fails open: any failure
    /// or timeout is "no active work".
    /// </summary>
    public static async Task<QuitFacts> AskAsync(BeamModel model)
    {
        // Starts as None so a timeout or failed call still returns zero counts with WouldInterrupt
        // false.
        var facts = None;
        try
        {
            // Bounded so an unresponsive service cannot hold up the quit.
            var check = await model.Service.PrepareQuitAsync()
                .WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            // Only reached when the service answered within the three seconds.
            facts = From(check);
            // Stamped only on a successful answer, never on the fail-open path.
            App.QuitPreparedAt = DateTime.UtcNow;
        }
        catch
        {
            // Unanswered means no known work; fall through with None.
        }
        // Pairing runs without the service, so it is folded in here.
        return !PairingRuns() ? facts : facts with { Pairing = true, WouldInterrupt = true };
    }

    /// <summary>True while a pairing is in progress, which a quit would cancel.</summary>
    private static bool PairingRuns()
    {
        // No shared flow or no current pairing means nothing to cancel.
        var w = PairingFlow.Shared?.Current;
        return w?.PairingId is not null && w.Step is PairingStep.Code
            or (>= PairingStep.Waiting and <= PairingStep.Confirmed) or PairingStep.GuestInvitation;
    }

    /// <summary>
    /// All counts zero and nothing interrupted; the value used whenever the service gives no
    /// answer.
    /// </summary>
    public static readonly QuitFacts None = new(0, 0, 0, 0, false);
}
