using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace BrivaTia.Views;

/// <summary>The native file/folder picker with a test seam.</summary>
public static class FilePicker
{
    /// <summary>Test seam: injected picker results, asserting the node kind. Production: null.</summary>
    internal static System.Func<bool /*folder*/, System.Collections.Generic.IReadOnlyList<string>>? ForTests { get; set; }

    /// <summary>
    /// Returns null when there is no storage provider, when the user cancels, or when no picked
    /// item has a local path. The test seam's list is returned unchanged.
    /// </summary>
    public static async Task<IReadOnlyList<string>?> ChooseAsync(TopLevel? top, bool folder)
    {
        // The seam runs before the provider lookup, so it works even when top is null.
        if (ForTests is not null) return ForTests(folder);
        var provider = top?.StorageProvider;
        if (provider is null) return null;
        var items = folder
            ? (IReadOnlyList<IStorageItem>)await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = BrivaTia.Client.Resources.Strings.Get("toolbar.send"), AllowMultiple = true })
            : await provider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = BrivaTia.Client.Resources.Strings.Get("toolbar.send"), AllowMultiple = true });
        // Items with no local path are dropped. If none are left, null is returned instead of an
        // empty list.
        var paths = items.Select(i => i.TryGetLocalPath()).OfType<string>().ToList();
        return paths.Count > 0 ? paths : null;
    }

    /// <summary>Test seam around the folder picker only; the normal picker above stays real.</summary>
    internal static System.Func<string? /*start*/, string?>? FolderForTests { get; set; }

    /// <summary>The shared "choose a folder" dialog.</summary>
    public static async Task<string?> ChooseFolderAsync(TopLevel? top, string title, string? start)
    {
        if (FolderForTests is not null) return FolderForTests(start);
        var provider = top?.StorageProvider;
        if (provider is null) return null;
        // The start folder is suggested only while it still exists. Otherwise the picker opens at
        // its own default.
        var suggested = start is { } s && System.IO.Directory.Exists(s) ? await provider.TryGetFolderFromPathAsync(s) : null;
        var picked = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false, SuggestedStartLocation = suggested });
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }
}
