/*
 * Publishes the app as a StatusNotifierItem on the session bus, with its menu as a dbusmenu
 * object, and answers the host's method calls from fields that the UI thread keeps current. The
 * constructor draws the icon, fills the snapshot and subscribes to model, updater and appearance
 * changes. It then registers in the background: the handlers are added, a per-instance bus name is
 * requested, and that name is handed to the watcher. Update compares each new snapshot with the
 * last one and sends signals only for what changed, so the host re-reads just those properties or
 * the layout. Incoming calls arrive through PathHandler, and menu clicks are posted back to the UI
 * thread.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using BrivaTia.Platform;
using BrivaTia.ViewModels;
using BrivaTia.Views;
using Tmds.DBus.Protocol;

namespace BrivaTia.Shell;

/// <summary>
/// The app's icon in the panel, shown as a StatusNotifierItem where the desktop hosts them, with a
/// dbusmenu of the app's actions. What the bus reads is a snapshot kept current on the UI thread.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>Whether the session bus has a StatusNotifierWatcher, the host a tray icon shows in.</summary>
    public static bool HostAvailable { get; private set; }

    /// <summary>
    /// Needs a connected session bus, because HasOwnerAsync goes through Bus.Session, which throws
    /// otherwise.
    /// </summary>
    public static async Task CheckHostAsync() =>
        HostAvailable = await Platform.Bus.HasOwnerAsync(Watcher);

    const string Watcher = "org.kde.StatusNotifierWatcher";
    const string ItemInterface = "org.kde.StatusNotifierItem";
    const string MenuInterface = "com.canonical.dbusmenu";
    const string Properties = "org.freedesktop.DBus.Properties";
    const string ItemPath = "/StatusNotifierItem";
    const string MenuPath = "/MenuBar";
    /// <summary>
    /// The full list that both Get and GetAll answer. A name outside it gets UnknownProperty, and a
    /// listed name without its own case in ItemProperty reads as an empty string.
    /// </summary>
    static readonly string[] ItemProperties = ["Category", "Id", "Title", "Status", "WindowId", "IconName", "IconPixmap",
        "OverlayIconName", "OverlayIconPixmap", "AttentionIconName", "AttentionIconPixmap", "AttentionMovieName", "ToolTip", "ItemIsMenu", "Menu"];
    /// <summary>
    /// Shared by every instance, so each tray icon in this process gets a different suffix on its
    /// bus name.
    /// </summary>
    static int s_count;

    /// <summary>One line of the menu; a separator has no label.</summary>
    sealed record Entry(int Id, string? Label, bool Enabled = true, Action? Act = null);

    readonly MainViewModel _model;
    readonly Action<string> _command;
    /// <summary>
    /// Process id plus counter. For example, the second icon in process 4321 ends in -4321-2, so no
    /// two live icons share a name.
    /// </summary>
    readonly string _name = $"org.kde.StatusNotifierItem-{Environment.ProcessId}-{Interlocked.Increment(ref s_count)}";
    readonly PathHandler _item, _menu;
    /// <summary>
    /// Replaced whole and never changed in place, so a handler that copies the reference, as OnMenu
    /// does, sees one consistent menu.
    /// </summary>
    Entry[] _entries = [];
    string _status = "Active", _tip = "";
    (int Size, byte[] Argb) _icon = (0, []);
    /// <summary>
    /// Sent with LayoutUpdated and returned by GetLayout. It goes up only when a label or an
    /// enabled flag changes.
    /// </summary>
    uint _revision;
    bool _disposed;

    /// <summary>Whether the watcher took the icon in.</summary>
    public bool IsShown { get; private set; }

    /// <summary><paramref name="command"/> gets "show", "settings" and "quit", as a second start hands them over.</summary>
    public TrayIcon(MainViewModel model, Action<string> command)
    {
        _model = model;
        _command = command;
        _item = new(ItemPath, OnItem);
        _menu = new(MenuPath, OnMenu);
        // The icon and snapshot are ready before registration, so the host's first property reads
        // already see real values.
        DrawIcon();
        Update();
        _model.Changed += Update;
        if (Updater.Shared is { } updater) updater.Changed += Update;
        SystemAppearance.Changed += OnAppearance;
        // Fire and forget: RegisterAsync catches its own errors, so a missing watcher only leaves
        // IsShown false.
        _ = RegisterAsync();
    }

    async Task RegisterAsync()
    {
        try
        {
            // The handlers are added before the name is requested and the watcher is told, so
            // calls the watcher makes at once find them.
            Platform.Bus.Session.AddMethodHandlers([_item, _menu]);
            // A name per instance lets the watcher tell this item apart and drop it once the name
            // is released.
            await Platform.Bus.Session.TryRequestNameAsync(_name, RequestNameOptions.None);
            await Platform.Bus.CallAsync(Watcher, "/StatusNotifierWatcher", Watcher, "RegisterStatusNotifierItem", "s",
                (ref MessageWriter w) => w.WriteString(_name));
            // If Dispose ran while the awaits were pending, IsShown stays false instead of
            // reporting an icon that is going away.
            IsShown = !_disposed;
        }
        catch (Exception e) { Console.Error.WriteLine($"Tray icon not shown: {e.Message}"); }
    }

    void OnAppearance()
    {
        DrawIcon();
        // Only the signal is sent. The host then reads IconPixmap again and gets the redrawn
        // _icon.
        Signal(ItemPath, ItemInterface, "NewIcon");
    }

    /// <summary>The small mark matching the panel's scheme, as ARGB32 in network byte order.</summary>
    void DrawIcon()
    {
        try
        {
            var source = AppIcons.Small(SystemAppearance.IsDark);
            var size = source.PixelSize;
            // The copy's format is fixed to unpremultiplied Bgra8888, which is the byte layout the
            // reversal below assumes.
            using var copy = new WriteableBitmap(size, new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Unpremul);
            // Packed with no padding at Width*4 bytes per row. For example, a 22-pixel-wide,
            // 22-pixel-high icon gives 88-byte rows and 1936 bytes in all.
            var argb = new byte[size.Width * size.Height * 4];
            using (var frame = copy.Lock())
            {
                source.CopyPixels(frame);
                // Copied row by row because RowBytes can be larger than Width*4; only each row's
                // pixel bytes are kept.
                for (var y = 0; y < size.Height; y++)
                    Marshal.Copy(frame.Address + y * frame.RowBytes, argb, y * size.Width * 4, size.Width * 4);
            }
            // BGRA in memory becomes ARGB: reverse each pixel's four bytes.
            for (var i = 0; i < argb.Length; i += 4) Array.Reverse(argb, i, 4);
            // Only the width is stored. Pixmaps writes it as both width and height, so the icon is
            // treated as square.
            _icon = (size.Width, argb);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or NotSupportedException) { _icon = (0, []); }
    }

    /// <summary>Reads the model and the updater into the snapshot; tells the host what changed.</summary>
    void Update()
    {
        var activity = _model.Service.Activity;
        // Attention outranks everything, and the tooltip follows the same order: attention, then
        // sending plus receiving, then queued, then idle. For example, 1 sending and 2 receiving
        // gives the transferring text with a count of 3.
        var status = activity.NeedsAttention > 0 ? "NeedsAttention" : "Active";
        var tip = activity.NeedsAttention > 0 ? Strings.Get("tray.tip.attention")
            : activity.Sending + activity.Receiving > 0 ? Strings.Count("tray.tip.transferring", activity.Sending + activity.Receiving)
            : activity.Queued > 0 ? Strings.Count("tray.tip.waiting", activity.Queued)
            : Strings.Get("tray.tip.idle");
        // The ids are fixed, so a clicked id means the same thing across rebuilds. Entries 3 and 7
        // have no label and become separators.
        Entry[] entries =
        [
            new(1, Strings.Get("tray.open"), Act: () => _command("show")),
            new(2, Strings.Get("tray.send"), _model.CanSend, () => { _command("show"); _model.Send(false); }),
            new(3, null),
            new(4, Strings.Get("menu.settings"), Act: () => _command("settings")),
            new(5, Updater.Shared?.MenuTitle ?? Strings.Get("menu.checkUpdates"), Updater.Shared is not null, () => Updater.Shared?.CheckFromMenu()),
            new(6, Strings.Get("menu.about"), Act: AboutWindow.ShowSingle),
            new(7, null),
            new(8, Strings.Get("tray.quit"), Act: () => _command("quit")),
        ];
        // Only labels and enabled flags are compared, because those are all the layout sends. The
        // actions are new closures on every call and are left out of the comparison.
        if (!entries.Select(e => (e.Label, e.Enabled)).SequenceEqual(_entries.Select(e => (e.Label, e.Enabled))))
        {
            _entries = entries;
            var revision = ++_revision;
            // The revision is copied to a local for the lambda. The second argument, 0, names the
            // root as the part of the tree that changed.
            Signal(MenuPath, MenuInterface, "LayoutUpdated", "ui", (ref MessageWriter w) => { w.WriteUInt32(revision); w.WriteInt32(0); });
        }
        // After NewToolTip the host reads ToolTip again, while NewStatus carries the new status
        // itself.
        if (tip != _tip) { _tip = tip; Signal(ItemPath, ItemInterface, "NewToolTip"); }
        if (status != _status) { _status = status; Signal(ItemPath, ItemInterface, "NewStatus", "s", (ref MessageWriter w) => w.WriteString(status)); }
    }

    /// <summary>
    /// Answers calls on the item path. Returning false makes PathHandler reply with an
    /// unknown-method error.
    /// </summary>
    bool OnItem(MethodContext context)
    {
        var request = context.Request;
        switch (request.InterfaceAsString, request.MemberAsString)
        {
            case (Properties, "Get"):
                var reader = request.GetBodyReader();
                // The interface name is read and ignored; only the property name chooses the
                // answer.
                reader.ReadString();
                var name = reader.ReadString();
                if (!ItemProperties.Contains(name)) context.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", name);
                else Reply(context, "v", (ref MessageWriter w) => ItemProperty(ref w, name));
                return true;
            case (Properties, "GetAll"):
                Reply(context, "a{sv}", (ref MessageWriter w) =>
                {
                    var all = w.WriteDictionaryStart();
                    foreach (var property in ItemProperties)
                    {
                        w.WriteDictionaryEntryStart();
                        w.WriteString(property);
                        ItemProperty(ref w, property);
                    }
                    w.WriteDictionaryEnd(all);
                });
                return true;
            case (ItemInterface, "Activate" or "SecondaryActivate"):
                // Both kinds of click just show the window. The command is posted so that it runs
                // on the UI thread.
                Dispatcher.UIThread.Post(() => _command("show"));
                Reply(context, null, null);
                return true;
            // Acknowledged with an empty reply and otherwise ignored; the menu is served through
            // the Menu property instead.
            case (ItemInterface, "ContextMenu" or "Scroll"):
                Reply(context, null, null);
                return true;
        }
        return false;
    }

    void ItemProperty(ref MessageWriter w, string name)
    {
        switch (name)
        {
            case "Category": w.WriteVariantString("ApplicationStatus"); break;
            case "Id": w.WriteVariantString(AppInfo.Id); break;
            case "Title": w.WriteVariantString(AppInfo.Name); break;
            case "Status": w.WriteVariantString(_status); break;
            case "WindowId": w.WriteVariantInt32(0); break;
            case "ItemIsMenu": w.WriteVariantBool(false); break;
            // Each case writes a whole variant. Where there is no variant helper for the type, the
            // signature is written first and then the value.
            case "Menu": w.WriteSignature("o"); w.WriteObjectPath(MenuPath); break;
            // Attention uses the same pixmap, so NeedsAttention changes only the status, not the
            // picture.
            case "IconPixmap" or "AttentionIconPixmap": w.WriteSignature("a(iiay)"); Pixmaps(ref w, _icon); break;
            case "OverlayIconPixmap": w.WriteSignature("a(iiay)"); Pixmaps(ref w, (0, [])); break;
            // A struct of icon name, icon pixmaps, title and text. The icon name and pixmaps are
            // left empty.
            case "ToolTip":
                w.WriteSignature("(sa(iiay)ss)");
                w.WriteStructureStart();
                w.WriteString("");
                Pixmaps(ref w, (0, []));
                w.WriteString(AppInfo.Name);
                w.WriteString(_tip);
                break;
            // Listed names with no case of their own, such as IconName and AttentionMovieName,
            // read as empty strings.
            default: w.WriteVariantString(""); break;
        }
    }

    /// <summary>
    /// Writes an array of (width, height, bytes) structs, with one entry for a drawn icon and none
    /// when Size is 0.
    /// </summary>
    static void Pixmaps(ref MessageWriter w, (int Size, byte[] Argb) icon)
    {
        var list = w.WriteArrayStart(DBusType.Struct);
        if (icon.Size > 0)
        {
            w.WriteStructureStart();
            w.WriteInt32(icon.Size);
            w.WriteInt32(icon.Size);
            w.WriteArray(icon.Argb);
        }
        w.WriteArrayEnd(list);
    }

    /// <summary>
    /// Reads _entries once, so a layout reply or a click refers to a single array even if Update
    /// swaps it meanwhile.
    /// </summary>
    bool OnMenu(MethodContext context)
    {
        var request = context.Request;
        var entries = _entries;
        switch (request.InterfaceAsString, request.MemberAsString)
        {
            case (MenuInterface, "GetLayout"):
                // The parent names the node whose subtree is wanted. An entry's id returns that
                // entry alone; any other id, such as 0 for the root, returns the whole menu.
                var parent = request.GetBodyReader().ReadInt32();
                // Captured for the lambda. The remaining arguments are never read, so every reply
                // carries every property at full depth.
                var revision = _revision;
                Reply(context, "u(ia{sv}av)", (ref MessageWriter w) =>
                {
                    w.WriteUInt32(revision);
                    if (entries.FirstOrDefault(e => e.Id == parent) is { } single) { Layout(ref w, single); return; }
                    // The root holds every entry as a child.
                    w.WriteStructureStart();
                    w.WriteInt32(0);
                    var props = w.WriteDictionaryStart();
                    w.WriteDictionaryEntryStart();
                    w.WriteString("children-display");
                    w.WriteVariantString("submenu");
                    w.WriteDictionaryEnd(props);
                    var children = w.WriteArrayStart(DBusType.Variant);
                    foreach (var entry in entries)
                    {
                        // Children are variants, so each entry is preceded by its signature.
                        w.WriteSignature("(ia{sv}av)");
                        Layout(ref w, entry);
                    }
                    w.WriteArrayEnd(children);
                });
                return true;
            case (MenuInterface, "GetGroupProperties"):
                // An empty id list means all entries, and ids that match no entry are simply
                // missing from the reply.
                var ids = request.GetBodyReader().ReadArrayOfInt32();
                Reply(context, "a(ia{sv})", (ref MessageWriter w) =>
                {
                    var list = w.WriteArrayStart(DBusType.Struct);
                    foreach (var entry in entries.Where(e => ids.Length == 0 || ids.Contains(e.Id)))
                    {
                        w.WriteStructureStart();
                        w.WriteInt32(entry.Id);
                        EntryProperties(ref w, entry);
                    }
                    w.WriteArrayEnd(list);
                });
                return true;
            case (MenuInterface, "Event"):
                var events = request.GetBodyReader();
                var id = events.ReadInt32();
                // Only a clicked event on an entry that has an action runs anything. Separators
                // and other event types are acknowledged and ignored.
                if (events.ReadString() == "clicked" && entries.FirstOrDefault(e => e.Id == id)?.Act is { } act)
                    Dispatcher.UIThread.Post(act);
                Reply(context, null, null);
                return true;
            case (MenuInterface, "AboutToShow"):
                // false tells the host that the menu needs no refresh before it opens.
                Reply(context, "b", (ref MessageWriter w) => w.WriteBool(false));
                return true;
            case (MenuInterface, "AboutToShowGroup"):
                // Two empty id lists: no groups need updating, and none were unknown.
                Reply(context, "aiai", (ref MessageWriter w) => { w.WriteArray(Array.Empty<int>()); w.WriteArray(Array.Empty<int>()); });
                return true;
            case (Properties, "Get"):
                var property = request.GetBodyReader();
                property.ReadString();
                // A missing key gives the default value, which the Invalid check turns into
                // UnknownProperty.
                if (MenuProperties.GetValueOrDefault(property.ReadString()) is { Type: not VariantValueType.Invalid } value)
                    Reply(context, "v", (ref MessageWriter w) => w.WriteVariant(value));
                else context.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", "No such property");
                return true;
            case (Properties, "GetAll"):
                Reply(context, "a{sv}", (ref MessageWriter w) => w.WriteDictionary(MenuProperties));
                return true;
        }
        return false;
    }

    /// <summary>
    /// Fixed for the life of the process; both Get and GetAll read from here.
    /// </summary>
    static readonly Dictionary<string, VariantValue> MenuProperties = new()
    {
        ["Version"] = VariantValue.UInt32(3), ["TextDirection"] = "ltr", ["Status"] = "normal", ["IconThemePath"] = VariantValue.Array(Array.Empty<string>()),
    };

    /// <summary>
    /// An entry as a layout node: its id, its properties and an empty child list, because no entry
    /// has a submenu.
    /// </summary>
    static void Layout(ref MessageWriter w, Entry entry)
    {
        w.WriteStructureStart();
        w.WriteInt32(entry.Id);
        EntryProperties(ref w, entry);
        w.WriteArray(Array.Empty<VariantValue>());
    }

    /// <summary>
    /// A separator carries only its type, and a labelled entry carries label and enabled.
    /// </summary>
    static void EntryProperties(ref MessageWriter w, Entry entry) => w.WriteDictionary(entry.Label is null
        ? new Dictionary<string, VariantValue> { ["type"] = "separator" }
        : new Dictionary<string, VariantValue> { ["label"] = entry.Label, ["enabled"] = VariantValue.Bool(entry.Enabled) });

    /// <summary>
    /// Nothing is sent when the caller asked for no reply. A null signature gives an empty reply
    /// body, and the writer is disposed even if the body callback throws.
    /// </summary>
    static void Reply(MethodContext context, string? signature, BusWriter? body)
    {
        if (context.NoReplyExpected) return;
        var w = context.CreateReplyWriter(signature);
        try
        {
            body?.Invoke(ref w);
            context.Reply(w.CreateMessage());
        }
        finally { w.Dispose(); }
    }

    /// <summary>
    /// Broadcast with no destination. When the session bus is not connected, Bus.Session throws and
    /// the signal is dropped.
    /// </summary>
    static void Signal(string path, string @interface, string member, string? signature = null, BusWriter? body = null)
    {
        try
        {
            var bus = Platform.Bus.Session;
            var w = bus.GetMessageWriter();
            try
            {
                w.WriteSignalHeader(null, path, @interface, member, signature);
                body?.Invoke(ref w);
                bus.TrySendMessage(w.CreateMessage());
            }
            finally { w.Dispose(); }
        }
        catch (InvalidOperationException) { /* not on the bus */ }
    }

    /// <summary>Leaves the panel: the watcher drops an item whose name is gone.</summary>
    public void Dispose()
    {
        // A second call returns at once, so the handlers are removed and the name released only
        // once.
        if (_disposed) return;
        _disposed = true;
        IsShown = false;
        _model.Changed -= Update;
        if (Updater.Shared is { } updater) updater.Changed -= Update;
        SystemAppearance.Changed -= OnAppearance;
        try
        {
            // The handlers are removed before the name is released, so no call reaches a disposed
            // icon. The release task is not awaited.
            Platform.Bus.Session.RemoveMethodHandlers([ItemPath, MenuPath]);
            _ = Platform.Bus.Session.ReleaseNameAsync(_name);
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Adapts a handler function to one exact object path; child paths are not served.
    /// </summary>
    sealed class PathHandler(string path, Func<MethodContext, bool> handle) : IPathMethodHandler
    {
        public string Path => path;
        public bool HandlesChildPaths => false;

        public ValueTask HandleMethodAsync(MethodContext context)
        {
            // Every handler answers synchronously, so the returned task is always already
            // complete.
            if (!handle(context)) context.ReplyUnknownMethodError();
            return ValueTask.CompletedTask;
        }
    }
}
