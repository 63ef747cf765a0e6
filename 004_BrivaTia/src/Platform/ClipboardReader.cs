using BrivaTia.Foundation;
using Avalonia.Input.Platform;

namespace BrivaTia.Platform;

/// Clipboard text, image, or valid link copied into a private cache file.
public sealed record ClipboardContent(
    ClipboardKind Kind, string? Text = null, Uri? Link = null, string? ImagePath = null,
    int Width = 0, int Height = 0, ClipboardProblem Problem = ClipboardProblem.None)
{
    /// <summary>
    /// Empty clipboard: kind Nothing with Problem None, so callers can tell it apart from a
    /// failure.
    /// </summary>
    public static ClipboardContent Nothing { get; } = new(ClipboardKind.Nothing);

    /// <summary>
    /// Same kind as Nothing, but carries the reason the read was refused or failed.
    /// </summary>
    public static ClipboardContent Failed(ClipboardProblem problem) => new(ClipboardKind.Nothing, Problem: problem);
}

/// Whether a routed event is a click, key press or pointer release that may
/// trigger a clipboard read.
public readonly struct UserGesture
{
    private UserGesture(bool valid) => IsValid = valid;

    public bool IsValid { get; }

    /// <summary>
    /// Only these four events count. A default-constructed struct is never valid.
    /// </summary>
    public static UserGesture From(Avalonia.Interactivity.RoutedEventArgs e) =>
        new(e.RoutedEvent == Avalonia.Controls.Button.ClickEvent
            || e.RoutedEvent == Avalonia.Controls.MenuItem.ClickEvent
            || e.RoutedEvent == Avalonia.Input.InputElement.KeyDownEvent
            || e.RoutedEvent == Avalonia.Input.InputElement.PointerReleasedEvent);
}

/// Reads the clipboard only in response to one recognised user gesture. Text may
/// include a link. A PNG image is stored under private cache ownership; no file
/// is touched while the user is merely typing in the app.
public sealed class ClipboardReader(IClipboardAccess clipboard, string? folder = null, TimeSpan? readTimeout = null)
{
    public const int MaxTextLength = 1_000_000;
    public const int MaxImageBytes = 64 * 1024 * 1024;
    public const int MaxImageSide = 16_384;
    public const long MaxImagePixels = 50_000_000;
    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(3);
    public static Func<string> ImageName { get; set; } = static () => "Clipboard";
    private readonly TimeSpan _timeout = readTimeout ?? ReadTimeout;

    /// <summary>
    /// Root is the parent of Folder, which PrivateFolder.Ensure creates down from. If Folder has no
    /// parent, the app cache folder is used.
    /// </summary>
    public string Root { get; } = Path.GetDirectoryName(folder ?? DefaultFolder) ?? AppInfo.CacheFolder;
    public string Folder { get; } = folder ?? DefaultFolder;

    public static string DefaultFolder => Path.Combine(AppInfo.CacheFolder, "clipboard");

    /// Reads the clipboard when the user has destination focus and has actuated a
    /// paste control. Desktop transport failures become <c>Unavailable</c>; they
    /// are never surfaced as a raw platform exception.
    public async Task<ClipboardContent> ReadAsync(UserGesture gesture)
    {
        // Both checks run before any clipboard call, so a refused read never reaches the
        // clipboard.
        if (!gesture.IsValid) return ClipboardContent.Failed(ClipboardProblem.NotAClick);
        if (!clipboard.IsFocused) return ClipboardContent.Failed(ClipboardProblem.NotFocused);
        try
        {
            // Each read is bounded by the timeout. The TimeoutException from WaitAsync lands in
            // the catch below as Unavailable.
            var text = await clipboard.GetTextAsync().WaitAsync(_timeout);
            // Text wins over an image. Whitespace-only text falls through to the PNG check.
            if (!string.IsNullOrWhiteSpace(text))
                return text.Length > MaxTextLength ? ClipboardContent.Failed(ClipboardProblem.TooLarge) : Classify(text);
            var png = await clipboard.GetPngAsync().WaitAsync(_timeout);
            if (png is not { Length: > 0 }) return ClipboardContent.Nothing;
            // The byte limit is checked before the header is parsed.
            if (png.Length > MaxImageBytes) return ClipboardContent.Failed(ClipboardProblem.TooLarge);
            // An unreadable header is treated as no image, not as a failure.
            if (!ImageHeader.TryReadPngSize(png, out var width, out var height)) return ClipboardContent.Nothing;
            // Both sides can be in range and still be refused: 8000 × 7000 = 56,000,000 pixels,
            // over the 50,000,000 cap.
            if (width > MaxImageSide || height > MaxImageSide || (long)width * height > MaxImagePixels)
                return ClipboardContent.Failed(ClipboardProblem.TooLarge);
            var saved = Save(png);
            return new ClipboardContent(ClipboardKind.Image, null, null, saved, width, height);
        }
        catch (Exception) { return ClipboardContent.Failed(ClipboardProblem.Unavailable); }
    }

    public static ClipboardContent Classify(string text)
    {
        var trimmed = text.Trim();
        // A link must have no inner whitespace, be absolute, use http or https, and have a host.
        // Otherwise the untrimmed original is kept as text.
        if (trimmed.Length > 0 && !trimmed.Any(char.IsWhiteSpace) && Uri.TryCreate(trimmed, UriKind.Absolute, out var link)
            && link.Scheme is "http" or "https" && link.Host.Length > 0)
            return new ClipboardContent(ClipboardKind.Link, trimmed, link);
        return new ClipboardContent(ClipboardKind.Text, text);
    }

    public Task CopyAsync(string text) => clipboard.SetTextAsync(text);

    /// Removes one cached clipboard image. Paths outside the private clipboard
    /// folder are ignored so callers cannot turn this helper into a general file
    /// deletion primitive.
    public bool Discard(string imagePath)
    {
        try
        {
            // The containment check runs before anything touches the disk.
            if (!PrivateFolder.IsInside(Folder, imagePath) || !File.Exists(imagePath)) return false;
            File.Delete(imagePath);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    /// Drops every cached clipboard image, the direct files of the folder. A
    /// linked folder is left alone; shared cache parents are never touched.
    public void CleanUp() => CleanUp(Folder);

    public static void CleanUp(string folder)
    {
        try
        {
            // A folder that is itself a link is skipped. Only direct files are deleted, never
            // subfolders.
            if (!Directory.Exists(folder) || new DirectoryInfo(folder).LinkTarget is not null) return;
            foreach (var file in Directory.EnumerateFiles(folder)) File.Delete(file);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private string Save(byte[] png)
    {
        PrivateFolder.Ensure(Root, Folder);
        // Control characters, '/', '\\' and ':' are stripped so the name cannot leave Folder. An
        // empty result falls back to "Clipboard".
        var safe = new string(ImageName().Where(static c => !char.IsControl(c) && c is not '/' and not ':' and not '\\').ToArray()).Trim();
        // The stamp has one-second resolution, so two saves in the same second collide, and the
        // second gets " (2)".
        var basename = $"{(safe.Length > 0 ? safe : "Clipboard")} {DateTime.Now:yyyy-MM-dd HH.mm.ss}";
        // CreateNew never overwrites; an existing name throws IOException.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        // Only the owner can read or write the file.
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
        for (var index = 1; ; index++)
        {
            var destination = Path.Combine(Folder, index == 1 ? basename + ".png" : $"{basename} ({index}).png");
            try
            {
                using (var output = new FileStream(destination, options))
                    output.Write(png);
                return destination;
            }
            catch (IOException) when (index < 100 && File.Exists(destination)) { }
        }
    }
}

/// The clipboard of one Avalonia top level, focused only while its window is active.
public sealed class AvaloniaClipboard(Avalonia.Controls.TopLevel window) : IClipboardAccess
{
    private static readonly Avalonia.Input.DataFormat<byte[]> Png = Avalonia.Input.DataFormat.CreateBytesPlatformFormat("image/png");

    /// <summary>
    /// A TopLevel that is not a WindowBase never counts as focused.
    /// </summary>
    public bool IsFocused => window is Avalonia.Controls.WindowBase { IsActive: true };

    /// <summary>
    /// Throwing here lets ReadAsync report Unavailable rather than a null clipboard.
    /// </summary>
    private IClipboard Clipboard => window.Clipboard ?? throw new InvalidOperationException("no clipboard");

    public Task<string?> GetTextAsync() => Clipboard.TryGetTextAsync();

    public Task<byte[]?> GetPngAsync() => Clipboard.TryGetValueAsync(Png);

    public Task SetTextAsync(string text) => Clipboard.SetTextAsync(text);
}
