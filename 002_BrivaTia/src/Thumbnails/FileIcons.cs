/*
 * Resolves shell type names for file and folder rows, and hosts the square preview control that
 * shows an icon or glyph at once and swaps in a thumbnail later. TypeName asks SHGetFileInfo about
 * a made-up probe name with given file attributes, then caches the answer per extension under a
 * lock. PreviewImage.Show resets its state on every call, cancels the earlier load and starts
 * LoadAsync through ThumbnailService. Each load is tied to its own CancellationTokenSource, and
 * only the newest one may write its result.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace BrivaTia.Thumbnails;

/// <summary>Shell type names and icons for transfer rows, cached per extension; all folders share
/// one entry.</summary>
public static partial class FileIcons
{
    readonly static Dictionary<string, BitmapSource?> Icons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed case-insensitively, so "a.PDF" and "b.pdf" share one entry. A failed shell lookup is
    /// stored as an empty string and is not retried.
    /// </summary>
    readonly static Dictionary<string, string> TypeNames = new(StringComparer.OrdinalIgnoreCase);

    const uint SHGFI_ICON = 0x000000100, SHGFI_TYPENAME = 0x000000400, SHGFI_USEFILEATTRIBUTES = 0x000000010, SHGFI_LARGEICON = 0, SHGFI_SMALLICON = 1;
    const uint FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ShFileInfo { public nint Icon; public int IconIndex; public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName; }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern nint SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);
    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icon);

    public static string TypeName(string name, bool folder)
    {
        var key = folder ? "<folder>" : Extension(name);
        // The lock is released between lookup and store, so two threads may both ask the shell for
        // the same key, and the last write wins.
        lock (TypeNames) if (TypeNames.TryGetValue(key, out var known)) return known;
        var info = new ShFileInfo();
        // SHGFI_USEFILEATTRIBUTES makes the shell answer from the probe name and the attribute
        // alone, so no real file is touched. A zero return yields an empty type name.
        var type = SHGetFileInfo(Probe(name, folder), folder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL, ref info,
            (uint)Marshal.SizeOf<ShFileInfo>(), SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES) != 0 ? info.TypeName ?? "" : "";
        lock (TypeNames) TypeNames[key] = type;
        return type;
    }

    static string Extension(string name) => System.IO.Path.GetExtension(name) is { Length: > 1 } e ? e : "<none>";
    /// <summary>
    /// The probe is "folder", or "file" plus the extension, e.g. "file.txt" for "notes.txt".
    /// </summary>
    static string Probe(string name, bool folder) => folder ? "folder" : "file" + System.IO.Path.GetExtension(name);
}

/// <summary>The icon, glyph or thumbnail square that rows and history menus use: a shell icon
/// first, a Fluent glyph when there is no icon, replaced when a verified thumbnail has been
/// decoded.</summary>
public sealed partial class PreviewImage : Grid
{
    readonly System.Windows.Controls.Image _image = new() { Stretch = System.Windows.Media.Stretch.UniformToFill,
        VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
    readonly System.Windows.Controls.TextBlock _glyph = new() { VerticalAlignment = System.Windows.VerticalAlignment.Center,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Foreground = System.Windows.Media.Brushes.Gray,
        FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.Resources["FluentIcons"] };
    readonly int _size;
    CancellationTokenSource? _pending;

    /// <summary>Where actual content comes from; a test double keeps the shell out of tests.</summary>
    public ThumbnailService Thumbnails { get; set; } = ThumbnailService.Shared;

    /// <summary>Whether the visible content is a verified thumbnail.</summary>
    public bool ShowsThumbnail { get; private set; }

    /// <summary>Completes when the current content load has finished; each Show starts a new one.</summary>
    internal Task Loading { get; private set; } = Task.CompletedTask;
    internal System.Windows.Media.ImageSource? Picture => _image.Source;

    public PreviewImage(int size = 40)
    {
        _size = size;
        Width = Height = size;
        _glyph.FontSize = size * 0.6;
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(_image, System.Windows.Media.BitmapScalingMode.HighQuality);
        Children.Add(_glyph);
        // The image is added after the glyph, so it draws on top, and the glyph shows through when
        // the image has no source.
        Children.Add(_image);
        // Unloading cancels the pending thumbnail request, so a removed control stops waiting on
        // it.
        Unloaded += (_, _) => _pending?.Cancel();
    }

    /// <summary>Show the icon (or glyph) now and verified actual content afterwards.</summary>
    public void Show(string? path, string name, bool folder, bool verified)
    {
        // Every Show supersedes the previous one: the old load is cancelled and forgotten before
        // the icon is set.
        _pending?.Cancel();
        _pending = null;
        ShowsThumbnail = false;
        var icon = FileIcons.Icon(name, folder, _size > 24);
        _image.Source = icon;
        // The glyph is blanked whenever a shell icon exists, so only one of the two is visible.
        _glyph.Text = icon is not null ? "" : folder ? "\uE8B7" : "\uE8A5";  // Folder ; Document
        // Folders and items without a local path stop at the icon, and Loading completes at once.
        if (folder || path is null) { Loading = Task.CompletedTask; return; }
        var cts = _pending = new CancellationTokenSource();
        Loading = LoadAsync(path, verified, cts);
    }

    public void ShowGlyph(string glyph)
    {
        _pending?.Cancel();
        _pending = null;
        ShowsThumbnail = false;
        _image.Source = null;
        _glyph.Text = glyph;
        Loading = Task.CompletedTask;
    }

    /// <summary>History entries show a glyph for messages, clipboard content and several items
    /// instead of one item's icon.</summary>
    public void ShowEntry(Client.HistoryEntry entry)
    {
        switch (entry.Kind)
        {
            // Text and links choose between two glyphs depending on whether the entry came from
            // the clipboard.
            case Client.HistoryKind.Text or Client.HistoryKind.Link: ShowGlyph(entry.Origin == Client.TransferOrigin.Clipboard ? "\uE71B" : "\uE8C1"); return;
        }
        // More than one item, counted by ItemCount, Items or Files, shows the folder glyph rather
        // than one item's icon.
        if (Math.Max(entry.ItemCount, entry.Items.Count) > 1 || entry.Files.Count > 1) { ShowGlyph("\uE8B7"); return; }
        // A thumbnail is only requested for verified entries whose transfer completed.
        var verified = entry.Verified && entry.State == Client.TransferState.Completed;
        if (entry.Files is { Count: 1 } files) { var file = files[0]; Show(file.Path, file.Name, file.IsFolder, verified); return; }
        var paths = entry.LocalPaths;
        // The name falls back from the first item, to the last part of the first local path, to an
        // empty string. A path is passed only when there is exactly one local path.
        var name = entry.Items.FirstOrDefault() ?? paths.Select(Client.TransferNames.LastPart).FirstOrDefault() ?? "";
        Show(paths.Count == 1 ? paths[0] : null, name, entry.Category == Client.HistoryCategory.Folders, verified);
    }

    async Task LoadAsync(string path, bool verified, CancellationTokenSource cts)
    {
        try
        {
            // Requests twice the box size, which is 80 pixels for the default 40.
            var thumbnail = await Thumbnails.GetAsync(path, verified, _size * 2, cts.Token);
            // Drops the result when this load was cancelled, found nothing, or was replaced by a
            // later Show in the meantime. Without the reference check, a slow earlier load could
            // overwrite newer content.
            if (cts.IsCancellationRequested || thumbnail is null || !ReferenceEquals(_pending, cts)) return;
            _image.Source = thumbnail; _glyph.Text = ""; ShowsThumbnail = true;
        }
        catch (OperationCanceledException) { }
    }
}
