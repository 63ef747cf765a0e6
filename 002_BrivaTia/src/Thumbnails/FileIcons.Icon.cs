using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using BrivaTia.Client;

namespace BrivaTia.Thumbnails;

public static partial class FileIcons
{
    /// <summary>The shell's icon for a name's type (or for folders), large (32 px) or small (16 px);
    /// null when the shell has none. Cached per type and size, misses included.</summary>
    public static BitmapSource? Icon(string name, bool folder, bool large)
    {
        var key = (folder ? "<folder>" : Extension(name)) + (large ? "|large" : "|small");
        lock (Icons) if (Icons.TryGetValue(key, out var known)) return known;
        BitmapSource? icon = null;
        var info = new ShFileInfo();
        if (SHGetFileInfo(Probe(name, folder), folder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL, ref info,
                (uint)Marshal.SizeOf<ShFileInfo>(), SHGFI_ICON | SHGFI_USEFILEATTRIBUTES | (large ? SHGFI_LARGEICON : SHGFI_SMALLICON)) != 0
            && info.Icon != 0)
        {
            // The bitmap is a copy, so the shell's icon is destroyed at once.
            try
            {
                icon = Imaging.CreateBitmapSourceFromHIcon(info.Icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                icon.Freeze();
            }
            finally { DestroyIcon(info.Icon); }
        }
        lock (Icons) Icons[key] = icon;
        return icon;
    }
}

public sealed partial class PreviewImage
{
    /// <summary>A text shows the message (or clipboard) glyph, several items the folder glyph, one item
    /// its icon and, once verified and complete on this side, its thumbnail.</summary>
    public void ShowTransfer(TransferInfo transfer)
    {
        if (transfer.Kind == TransferKind.Text) { ShowGlyph(transfer.Origin == TransferOrigin.Clipboard ? "\uE71B" : "\uE8C1"); return; }
        var names = transfer.TopLevelNames.Count > 0 ? transfer.TopLevelNames : transfer.Items;
        if (Math.Max(transfer.ItemCount, names.Count) > 1) { ShowGlyph("\uE8B7"); return; }
        var name = names.FirstOrDefault() ?? transfer.DisplayName;
        // A received file lies in the destination under the name it was saved as.
        string? path = transfer is { Direction: TransferDirection.Receive, Destination: { } folder }
            ? System.IO.Path.Combine(folder, transfer.SavedAs.FirstOrDefault() ?? name) : null;
        var isFolder = transfer.EntryCount > transfer.FileCount || (path is not null && Directory.Exists(path));
        Show(path, name, isFolder, transfer.Verified && transfer.State == TransferState.Completed);
    }
}
