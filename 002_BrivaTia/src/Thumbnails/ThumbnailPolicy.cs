/*
 * Decides from the extension, the path's shape and file-system metadata whether a thumbnail may be
 * tried for a path. KindOf maps an extension to a content kind through a case-insensitive table
 * built once. Refusal runs cheap checks on the string before touching the disk and returns the
 * first reason that applies. It hands back the FileInfo only when no reason applies.
 */
using System.IO;

namespace BrivaTia.Thumbnails;

/// <summary>What content a thumbnail preview may decode, and when it must refuse.</summary>
public static class ThumbnailPolicy
{
    /// <summary>Files above this never get a thumbnail — decoding huge payloads is the failure the
    /// icon placeholder avoids.</summary>
    public const long MaxBytes = 200L * 1024 * 1024;

    /// <summary>How long the shell or the UI waits for one thumbnail.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    const FileAttributes RecallOnOpen = (FileAttributes)0x00040000, RecallOnDataAccess = (FileAttributes)0x00400000;

    static Dictionary<string, ContentKind> Build()
    {
        var kinds = new Dictionary<string, ContentKind>(StringComparer.OrdinalIgnoreCase);
        // Keys carry the leading dot because Path.GetExtension returns it.
        foreach (var extension in new[] { "jpg", "jpeg", "jpe", "jfif", "png", "gif", "bmp", "dib", "tif", "tiff", "webp", "heic", "heif", "avif", "ico", "jxr", "wdp" })
            kinds["." + extension] = ContentKind.Image;
        foreach (var extension in new[] { "txt", "text", "md", "csv", "log", "json", "xml", "rtf" })
            kinds["." + extension] = ContentKind.Text;
        kinds[".pdf"] = ContentKind.Pdf;
        foreach (var extension in new[] { "mp3", "m4a", "aac", "wav", "flac", "ogg", "oga", "opus", "wma", "aif", "aiff" })
            kinds["." + extension] = ContentKind.Audio;
        foreach (var extension in new[] { "mp4", "m4v", "mov", "avi", "mkv", "wmv", "webm", "mpg", "mpeg", "3gp" })
            kinds["." + extension] = ContentKind.Video;
        return kinds;
    }

    static readonly Dictionary<string, ContentKind> Kinds = Build();

    /// <summary>
    /// Only the last extension counts: "Photo.JPG" is Image, while "backup.tar.gz" and names
    /// without an extension are Other.
    /// </summary>
    public static ContentKind KindOf(string name) => Kinds.TryGetValue(Path.GetExtension(name), out var kind) ? kind : ContentKind.Other;

    /// <summary>Null when a thumbnail may be attempted. Otherwise a short reason for diagnostics.</summary>
    public static string? Refusal(string? path, bool verified, out FileInfo? file)
    {
        file = null;
        if (!verified) return "not verified";
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return "no local path";
        // IsPathFullyQualified accepts UNC paths, so they are refused separately here.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return "network path";
        if (KindOf(path) == ContentKind.Other) return "kind without preview";
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return "missing";
            const FileAttributes plain = FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint | FileAttributes.Offline;
            // Directories, devices, reparse points and offline files are all refused as not plain.
            if ((info.Attributes & plain) != 0) return "not a plain file";
            const FileAttributes cloud = RecallOnDataAccess | RecallOnOpen;
            if ((info.Attributes & cloud) != 0) return "only in the cloud";
            // The limit is 209,715,200 bytes. Empty files are refused next, so only lengths from 1
            // up to that limit pass.
            if (info.Length > MaxBytes) return "too large";
            if (info.Length == 0) return "empty";
            file = info;
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return "unreadable";
        }
    }
}
