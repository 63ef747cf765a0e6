namespace BrivaTia.Platform;

/// <summary>Holds off sleep through logind and the desktop portal; a desktop that refuses both is no
/// reason to stop.</summary>
public sealed class SleepInhibitor(ISleepBus bus) : ISleepInhibitor
{
    /// <summary><c>org.freedesktop.portal.Inhibit</c>'s <c>flags</c> bit for suspend.</summary>
    public const uint PortalSuspend = 4;

    public static SleepInhibitor ForDesktop() => new(new DBusSleepBus());

    /// <summary>
    /// <paramref name="knowsWeakBlock"/> is what <see cref="ISleepBus.LogindKnowsWeakBlockAsync"/>
    /// reports, answered before any inhibitor is taken: a logind that does not know
    /// <c>block-weak</c> rejects the call outright rather than ignoring a mode it has never heard of.
    /// </summary>
    public static string LogindMode(bool knowsWeakBlock) => knowsWeakBlock ? "block-weak" : "block";

    public async Task<IDisposable> HoldAsync(string who, string why)
    {
        var holds = new List<IDisposable>();
        try
        {
            // A null answer skips logind altogether; any other answer picks the mode before the
            // inhibitor is asked for.
            if (await bus.LogindKnowsWeakBlockAsync() is { } knows)
            {
                holds.Add(await bus.LogindInhibitAsync("sleep", who, why, LogindMode(knows)));
            }
        }
        catch (Exception)
        {
            // No logind, a policy refusal, or one too old for this call: the portal below is what a
            // sandbox can ask, and where that fails too there is nothing left to do.
        }
        try
        {
            // The portal is asked even when logind granted a hold; both holds are kept and
            // released together.
            holds.Add(new PortalHold(
                bus,
                await bus.PortalInhibitAsync(PortalSuspend, why)));
        }
        catch (Exception)
        {
        }
        // Returns null when neither source granted a hold, and SleepGuard treats that as no hold.
        return holds.Count is 0 ? null! : new Holds(holds);
    }

    // The portal's hold is released by a call on the bus; logind's by closing its descriptor.
    sealed class PortalHold(ISleepBus bus, string handle) : IDisposable
    {
        int _released;

        public void Dispose()
        {
            // Only the first Dispose releases, so the portal call is never repeated.
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }
            // The release is started without waiting, and its failure is ignored.
            _ = ReleaseAsync();
        }

        async Task ReleaseAsync()
        {
            try
            {
                await bus.PortalReleaseAsync(handle);
            }
            catch (Exception)
            {
            }
        }
    }

    sealed class Holds(List<IDisposable> holds) : IDisposable
    {
        public void Dispose()
        {
            foreach (var hold in holds)
            {
                hold.Dispose();
            }
            // The list is emptied so that a second Dispose has nothing left to release.
            holds.Clear();
        }
    }
}
