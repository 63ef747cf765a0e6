namespace BrivaTia.Platform;

/// <summary>The logind and portal calls a sleep hold is made of.</summary>
public interface ISleepBus
{
    Task<bool?> LogindKnowsWeakBlockAsync();
    Task<System.Runtime.InteropServices.SafeHandle> LogindInhibitAsync(string what, string who, string why, string mode);
    Task<string> PortalInhibitAsync(uint flags, string reason);
    Task PortalReleaseAsync(string handle);
}

public interface ISleepInhibitor
{
    /// <summary>A hold on sleep, released by disposing it.</summary>
    Task<IDisposable> HoldAsync(string who, string why);
}

public interface IDesktopLauncher
{
    Task OpenUriAsync(string uri);
    Task OpenFileAsync(string path);
    Task XdgOpenAsync(string target);
}

public interface IDesktopOpener
{
    Task ShowItemsAsync(string uri);
    Task OpenDirectoryAsync(string file);
    Task OpenFolderAsync(string folder);
}

/// <summary>The clipboard as the app reads it: only while its window has the focus.</summary>
public interface IClipboardAccess
{
    bool IsFocused { get; }
    Task<string?> GetTextAsync();
    Task<byte[]?> GetPngAsync();
    Task SetTextAsync(string text);
}

public enum ClipboardKind { Nothing, Text, Link, Image }

public enum ClipboardProblem { None, NotAClick, NotFocused, TooLarge, Unavailable }

public enum OpenResult { Opened, OpenedByPortal, OpenedAfterCompromise, Refused, NotFound, Failed }

public enum RevealResult { ShownInFileManager, FolderOpenedByPortal, FolderOpened, NotFound, Failed }

public enum ImageKind { Unknown, Png, Jpeg }
