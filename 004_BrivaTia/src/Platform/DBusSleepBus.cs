/*
 * Wraps the D-Bus calls the sleep-inhibit code needs: a property probe and an Inhibit call on
 * logind over the system bus, and an Inhibit call plus a Request close on the desktop portal. The
 * methods hold no state between calls. Their only link is that the object path PortalInhibitAsync
 * returns is the handle PortalReleaseAsync takes.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace BrivaTia.Platform;

// Seam over logind's Inhibit API and the desktop portal's Inhibit interface,
// plus a probe for whether logind knows the BlockWeakInhibited property.
public sealed class DBusSleepBus : ISleepBus
{
    const string Login1 = "org.freedesktop.login1";
    const string Login1Path = "/org/freedesktop/login1";
    const string Manager = "org.freedesktop.login1.Manager";
    const string Portal = "org.freedesktop.portal.Desktop";
    const string PortalPath = "/org/freedesktop/portal/desktop";

    public async Task<bool?> LogindKnowsWeakBlockAsync()
    {
        DBusConnection bus;
        // A system bus that cannot be reached yields null, meaning unknown, not false.
        try { bus = await Bus.SystemAsync(); }
        catch (System.Exception) { return null; }

        try
        {
            // The reply value is read and thrown away; only whether Get succeeds matters.
            await Bus.CallAsync<VariantValue>(
                bus, Login1, Login1Path,
                "org.freedesktop.DBus.Properties", "Get", "ss",
                (ref MessageWriter w) =>
                {
                    w.WriteString(Manager);
                    w.WriteString("BlockWeakInhibited");
                },
                (Message m, object? _) => m.GetBodyReader().ReadVariantValue());
            return true;
        }
        catch (DBusErrorReplyException e) when (
            e.ErrorName is "org.freedesktop.DBus.Error.UnknownProperty" or
                           "org.freedesktop.DBus.Error.InvalidArgs")
        {
            // These two errors mean logind answered but has no such property; any other failure
            // stays unknown.
            return false;
        }
        catch (System.Exception) { return null; }
    }

    public async Task<System.Runtime.InteropServices.SafeHandle> LogindInhibitAsync(
        string what, string who, string why, string mode)
    {
        // Unlike the probe, nothing is caught here, so bus and call failures reach the caller.
        var bus = await Bus.SystemAsync();
        // The reply carries a file descriptor, and logind keeps the inhibitor lock while it stays
        // open, so the returned handle owns the lock until it is disposed.
        return await Bus.CallAsync<System.Runtime.InteropServices.SafeHandle>(
            bus, Login1, Login1Path, Manager, "Inhibit", "ssss",
            (ref MessageWriter w) =>
            {
                w.WriteString(what);
                w.WriteString(who);
                w.WriteString(why);
                w.WriteString(mode);
            },
            (Message m, object? _) => m.GetBodyReader().ReadHandle<Microsoft.Win32.SafeHandles.SafeFileHandle>());
    }

    public Task<string> PortalInhibitAsync(uint flags, string reason)
    {
        // A fresh GUID keeps each request's handle_token distinct across calls.
        var options = new Dictionary<string, VariantValue>
        {
            ["reason"] = reason,
            ["handle_token"] = "brivatia_" + System.Guid.NewGuid().ToString("N"),
        };
        // The reply's Request object path is returned as a string, ready to be passed to
        // PortalReleaseAsync.
        return Bus.CallAsync<string>(
            Portal, PortalPath, "org.freedesktop.portal.Inhibit", "Inhibit", "sua{sv}",
            (ref MessageWriter w) =>
            {
                w.WriteString("");
                w.WriteUInt32(flags);
                w.WriteDictionary(options);
            },
            (Message m, object? _) => m.GetBodyReader().ReadObjectPathAsString());
    }

    // Close() on the Request ends the portal inhibition.
    public Task PortalReleaseAsync(string handle) =>
        Bus.CallAsync(Portal, handle, "org.freedesktop.portal.Request", "Close");
}
