/*
 * Holds the process's D-Bus connections and wraps method calls on them. ConnectAsync must succeed
 * before Session, HasOwnerAsync or the session overloads of CallAsync are used, because Session
 * throws while its field is null. The system bus is instead opened on the first SystemAsync and
 * reused after that. Every call goes through Message, which writes the header and lets a BusWriter
 * callback append the body. The finished buffer goes to CallMethodAsync with a reader for the
 * reply. Disconnect disposes both connections and clears them, so a later ConnectAsync starts
 * fresh.
 */
using Tmds.DBus.Protocol;

namespace BrivaTia.Platform;

/// <summary>Writes a method call's arguments.</summary>
public delegate void BusWriter(ref MessageWriter writer);

/// <summary>The session bus this process speaks on, and the system bus when asked for.</summary>
public static class Bus
{
    /// <summary>
    /// Null until ConnectAsync completes and again after Disconnect. It is assigned only after a
    /// successful connect, so a failed attempt never leaves a half-open connection here.
    /// </summary>
    static DBusConnection? s_session;
    /// <summary>
    /// Filled on the first SystemAsync and reused after that. Disconnect clears it along with the
    /// session.
    /// </summary>
    static DBusConnection? s_system;

    /// <summary>
    /// Throws instead of returning null, and the tray code relies on catching
    /// InvalidOperationException to tell that it is not on the bus.
    /// </summary>
    public static DBusConnection Session => s_session ?? throw new InvalidOperationException("Not connected to the session bus.");
    public static bool IsConnected => s_session is not null;

    public static async Task ConnectAsync()
    {
        // A null address throws here, before any connection object exists.
        var connection = new DBusConnection(DBusAddress.Session ?? throw new InvalidOperationException("No session bus address."));
        // On failure the connection is disposed before rethrowing, so s_session keeps its previous
        // value.
        try { await connection.ConnectAsync(); }
        catch { connection.Dispose(); throw; }
        s_session = connection;
    }

    public static void Disconnect()
    {
        s_session?.Dispose();
        s_system?.Dispose();
        // Both are cleared together, so IsConnected turns false and the next SystemAsync opens a
        // new system connection.
        s_session = s_system = null;
    }

    public static async Task<DBusConnection> SystemAsync()
    {
        // Returns the cached connection. A failed connect below never caches anything, so the next
        // call tries again.
        if (s_system is { } bus) return bus;
        var connection = new DBusConnection(DBusAddress.System ?? throw new InvalidOperationException("No system bus address."));
        try { await connection.ConnectAsync(); }
        catch { connection.Dispose(); throw; }
        return s_system = connection;
    }

    /// <summary>
    /// Asks the bus daemon whether any client owns the well-known name now; the reply body is a
    /// single boolean. Runs on the session bus, so ConnectAsync must have succeeded first.
    /// </summary>
    public static Task<bool> HasOwnerAsync(string name) => CallAsync(
        "org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "NameHasOwner", "s",
        (ref MessageWriter w) => w.WriteString(name), (m, _) => m.GetBodyReader().ReadBool());

    /// <summary>Any integer a variant holds, unwrapping nested variants; anything else is not one.</summary>
    public static long AsInt64(VariantValue value) => value.Type switch
    {
        VariantValueType.Byte => value.GetByte(),
        VariantValueType.Int16 => value.GetInt16(),
        VariantValueType.UInt16 => value.GetUInt16(),
        VariantValueType.Int32 => value.GetInt32(),
        VariantValueType.UInt32 => value.GetUInt32(),
        VariantValueType.Int64 => value.GetInt64(),
        VariantValueType.UInt64 => checked((long)value.GetUInt64()),
        VariantValueType.Variant => AsInt64(value.GetVariantValue()),
        _ => throw new InvalidCastException($"Not an integer: {value.Type}"),
    };

    /// <summary>
    /// The core overload: it builds the message on the given connection and awaits the reply, which
    /// reader turns into T.
    /// </summary>
    public static Task<T> CallAsync<T>(DBusConnection bus, string destination, string path, string @interface,
        string member, string? signature, BusWriter? writer, MessageValueReader<T> reader) =>
        bus.CallMethodAsync(Message(bus, destination, path, @interface, member, signature, writer), reader);

    public static Task<T> CallAsync<T>(string destination, string path, string @interface, string member,
        string? signature, BusWriter? writer, MessageValueReader<T> reader) =>
        CallAsync(Session, destination, path, @interface, member, signature, writer, reader);

    /// <summary>
    /// For calls whose reply the caller does not read. Signature and writer default to null, which
    /// gives an empty body.
    /// </summary>
    public static Task CallAsync(string destination, string path, string @interface, string member,
        string? signature = null, BusWriter? writer = null) =>
        Session.CallMethodAsync(Message(Session, destination, path, @interface, member, signature, writer));

    /// <summary>
    /// The writer is disposed in finally even if the BusWriter throws; only the finished
    /// MessageBuffer outlives it.
    /// </summary>
    static MessageBuffer Message(DBusConnection bus, string destination, string path, string @interface,
        string member, string? signature, BusWriter? writer)
    {
        var w = bus.GetMessageWriter();
        try
        {
            // A null signature declares no body, so the writer callback must then write nothing to
            // match the header.
            w.WriteMethodCallHeader(destination, path, @interface, member, signature);
            writer?.Invoke(ref w);
            return w.CreateMessage();
        }
        finally { w.Dispose(); }
    }
}
