using Tmds.DBus.Protocol;

namespace BrivaTia.Platform;

/// <summary>
/// Freedesktop desktop notifications. A notification that cannot reach the desktop is not a reason
/// for the application to fail, because the main window still shows the same information. An
/// action key selects a fixed UI action and leaves no part of a peer's profile or file name in a
/// notification.
/// </summary>
public static class Notifications
{
    const string Service = "org.freedesktop.Notifications";
    const string ObjectPath = "/org/freedesktop/Notifications";

    // One watch for the whole application; each notification's key is kept until it is clicked.
    static IDisposable? s_watch;
    /// <summary>
    /// Maps the notification id the server returned to the key the notification was shown under.
    /// </summary>
    static readonly Dictionary<uint, string> s_keys = [];

    /// <summary>Called with the key a notification was shown under when it is clicked; it is delivered
    /// on the UI thread.</summary>
    public static Action<string>? Clicked { get; set; }

    public static async Task ShowAsync(string title, string body, string key = "show")
    {
        try
        {
            // The watch is set up before Notify, so a click on this notification cannot arrive
            // before anything listens.
            await WatchClicksAsync();
            var hints = new Dictionary<string, VariantValue>
            {
                // Lets the desktop tie the notification to the application's desktop file.
                ["desktop-entry"] = "com.belsarel.BrivaTia",
                ["category"] = "transfer",
            };
            // The default action a desktop takes when a notification is clicked; its empty label
            // shows no button.
            var actions = new[] { "default", "" };
            var id = await Bus.CallAsync(
                Service, ObjectPath, Service, "Notify", "susssasa{sv}i",
                (ref MessageWriter w) =>
                {
                    w.WriteString("BrivaTia");   // app_name
                    // Zero asks for a new notification rather than replacing an existing one.
                    w.WriteUInt32(0u);               // replaces_id
                    w.WriteString("com.belsarel.BrivaTia"); // app_icon
                    w.WriteString(title);            // summary
                    w.WriteString(body);             // body
                    w.WriteArray(actions);           // as
                    w.WriteDictionary(hints);        // a{sv}
                    w.WriteInt32(-1);                // timeout, the desktop's own
                }, static (m, _) => m.GetBodyReader().ReadUInt32());
            lock (s_keys)
            {
                // An id the server hands out again overwrites the key stored under it.
                s_keys[id] = key;
            }
        }
        catch (Exception e)
        {
            // The failure is only logged, and the caller's task completes normally.
            Console.Error.WriteLine($"Notification not shown: {e.Message}");
        }
    }

    /// <summary>
    /// Only clicks are forwarded, and only for notifications this process showed.
    /// </summary>
    static async Task WatchClicksAsync()
    {
        // While Clicked is unset nothing subscribes; the first later call made with a handler set
        // does.
        if (s_watch is not null || Clicked is null)
        {
            return;
        }
        s_watch = await Bus.Session.WatchSignalAsync(Service, ObjectPath, Service, "ActionInvoked",
            static (m, _) =>
            {
                var reader = m.GetBodyReader();
                return (id: reader.ReadUInt32(), action: reader.ReadString());
            },
            notification =>
            {
                if (!notification.HasValue)
                {
                    return;
                }
                // The action name is ignored, so any action on a known id counts as the click.
                var (id, _) = notification.Value;
                string key;
                lock (s_keys)
                {
                    // Remove makes each notification deliver at most once. Ids shown by other
                    // applications are never in the map and are dropped.
                    if (!s_keys.Remove(id, out key!))
                    {
                        return;
                    }
                }
                Avalonia.Threading.Dispatcher.UIThread.Post(() => Clicked?.Invoke(key));
            },
            ObserverFlags.None, false);
    }
}
