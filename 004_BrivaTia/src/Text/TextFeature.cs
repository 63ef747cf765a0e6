/*
 * Connects the text features to the window system and the platform. Clipboard access goes through
 * a ClipboardReader built per call from ClipboardFor, or from a NoClipboard fallback that reads
 * nothing and refuses writes. Follow opens a window for each incoming message. SendClipboardAsync
 * turns a clipboard read into a send preview or a user message. CopyAsync, OpenLinkAsync and
 * SaveAsync back the buttons of ReceivedTextWindow. The static hooks ClipboardFor,
 * ClipboardFolder, OpenForTests and SaveForTests are shared state read on every call and can
 * replace the platform pieces.
 */
using System.Text;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using BrivaTia.Platform;
using BrivaTia.ViewModels;
using BrivaTia.Views;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace BrivaTia.Text;

/// <summary>Copy to and from text: one consistent behaviour, working standalone.</summary>
public static class TextFeature
{
    /// <summary>Tests set the clipboard and folders directly (no window exists then).</summary>
    internal static Func<TopLevel, IClipboardAccess?> ClipboardFor { get; set; } =
        top => top is not null
             ? new AvaloniaClipboard(top)
             : null;

    /// <summary>
    /// Every read yields null and a write throws, which CopyAsync turns into false.
    /// </summary>
    private sealed class NoClipboard : IClipboardAccess
    {
        public static NoClipboard Instance { get; } = new();
        public bool IsFocused => false;
        public Task<string?> GetTextAsync() => Task.FromResult<string?>(null);
        public Task<byte[]?> GetPngAsync() => Task.FromResult<byte[]?>(null);
        public Task SetTextAsync(string text) => Task.FromException(new InvalidOperationException("no clipboard"));
    }
    /// <summary>
    /// Passed to each reader as its folder. It is null unless set.
    /// </summary>
    internal static string? ClipboardFolder { get; set; } = null;

    /// <summary>Tests answer for the system shell instead of launching it.</summary>
    internal static Action<string>? OpenForTests { get; set; } = null;

    /// <summary>Tests write the file directly; cancel declines.</summary>
    internal static Func<string, string?>? SaveForTests { get; set; } = null;

    /// <summary>
    /// A fresh reader each call. If ClipboardFor gives null, the reader falls back to NoClipboard.
    /// </summary>
    internal static ClipboardReader Reader(TopLevel? top) =>
        new(ClipboardFor(top) ?? NoClipboard.Instance,
            folder: ClipboardFolder);

    /// <summary>
    /// Watch incoming messages for the shell's lifetime and open a window for each.
    /// </summary>
    public static IDisposable Follow(IBeamService service)
    {
        // A named local function keeps the same delegate instance, so the Dispose below can remove
        // exactly it.
        void Handle(object? sender, TextMessage message) => ReceivedTextWindow.ShowFor(service, message);
        service.TextReceived += Handle;
        return new Unsubscribe(() => service.TextReceived -= Handle);
    }

    private sealed class Unsubscribe(Action action) : IDisposable
    {
        public void Dispose() => action();
    }

    /// <summary>
    /// Read the clipboard on the gesture. Never transmits: returns the item to show
    /// in the send preview, or null after telling the user why not.
    /// </summary>
    public static async Task<TextSendPreview?> SendClipboardAsync(
        MainViewModel model, Window owner, RoutedEventArgs? click, string deviceId)
    {
        var reader = Reader(owner);
        // The click, possibly null, becomes the gesture the reader is given.
        var content = await reader.ReadAsync(UserGesture.From(click));

        switch (content.Kind)
        {
            // Text and Link both go through SendItem.Of, which classifies the text again, so the
            // clipboard's own kind is not carried over.
            case ClipboardKind.Text or ClipboardKind.Link
                 when content.Text is { } text:
                return TextSendPreview.Open(
                    model, SendItem.Of(text, fromClipboard: true), deviceId, owner);

            case ClipboardKind.Image when content.ImagePath is { } path:
                {
                    // The size stays 0 when reading the file length throws an IOException.
                    var bytes = 0L;
                    try { bytes = new FileInfo(path).Length; } catch (IOException) { }
                    // The discard action captures this reader, so the same reader later removes
                    // the image file.
                    return TextSendPreview.Open(model,
                        SendItem.Picture(path, content.Width, content.Height, bytes,
                            discard: () => reader.Discard(path)),
                        deviceId, owner);
                }

            // Also reached by Text or Link with no text and by Image with no path; the message
            // then comes from content.Problem.
            default:
                await Ask.TellAsync(owner, ProblemText(content.Problem), MessageBoxImage.Information);
                return null;
        }
    }

    /// <summary>
    /// Any other problem value, including ones not listed, gets the "empty" sentence.
    /// </summary>
    public static string ProblemText(ClipboardProblem problem) => problem switch
    {
        ClipboardProblem.NotFocused => Strings.Get("text.clipboard.notFocused"),
        ClipboardProblem.Unavailable => Strings.Get("text.clipboard.unavailable"),
        ClipboardProblem.TooLarge => Strings.Get("text.clipboard.tooLarge"),
        _ => Strings.Get("text.clipboard.empty"),
    };

    /// <summary>Why the peer refused or did not answer, in one sentence.</summary>
    public static string SendError(BeamError error, string device) => error.Code switch
    {
        "too_large" => Strings.Get("text.tooLong"),
        "not_supported" => Strings.Get("text.notSupported"),
        "unsupported_by_peer" => Strings.Format("text.peerTooOld", device ?? ""),
        _ => ErrorText.For(error, device),
    };

    // MARK: Copy and save

    internal static async Task<bool> CopyAsync(TopLevel? top, string text)
    {
        try
        {
            // Any exception except OutOfMemoryException, including the one NoClipboard throws, is
            // logged and becomes false.
            await Reader(top).CopyAsync(text);
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            App.Log(e);
            return false;
        }
    }

    /// <summary>
    /// The confirmation names the exact destination first: a host is something a
    /// person can check and an arbitrary string cannot be trusted from the peer.
    /// </summary>
    internal static async Task<bool> OpenLinkAsync(Window? owner, string text)
    {
        // The text is checked again here rather than relying on the message kind.
        var url = TextRules.WebLink(text);
        if (url is null) return false;

        // The full absolute URI comes first, then the host on its own line in IdnHost form.
        var body = Strings.Format("text.openLink.text", url.AbsoluteUri) + "\n\n"
                 + Strings.Format("text.openLink.host", TextRules.PlainHost(url));

        var ok = await Ask.ConfirmAsync(owner, Strings.Get("text.openLink.title"), body,
                                        Strings.Get("text.openLink.confirm"),
                                        image: MessageBoxImage.Warning);
        if (!ok) return false;

        // With the test hook set, confirming counts as opened and the system shell is not called.
        if (OpenForTests is { } hook) { hook(url.AbsoluteUri); return true; }
        var outcome = await Launcher.Shared.OpenLinkAsync(url);
        // Only these two launcher outcomes count as success.
        return outcome is OpenResult.Opened or OpenResult.OpenedAfterCompromise;
    }

    /// <summary>The system save dialog, the text written as UTF-8 on its own.</summary>
    internal static async Task<string?> SaveAsync(Window? owner, TextMessage message)
    {
        // The suggested name is cleaned by SafeFileName. For example, a formatted name "a/b"
        // becomes "a b.txt".
        var name = TextRules.SafeFileName(Strings.Format("text.save.name", message.DeviceName)) + ".txt";

        try
        {
            if (SaveForTests is { } hook)
            {
                var path = hook(name);
                if (path is null) return null;
                await File.WriteAllTextAsync(path, message.Text,
                                             new UTF8Encoding(false));
                return Path.GetFileName(path);
            }

            var provider = owner?.StorageProvider;
            // With no window or storage provider, the method returns null without telling the
            // user.
            if (provider is null) return null;

            var options = new FilePickerSaveOptions
            {
                Title = Strings.Get("text.save"), SuggestedFileName = name,
                DefaultExtension = "txt", ShowOverwritePrompt = true,
                FileTypeChoices = [new FilePickerFileType(Strings.Get("text.save.filter"))
                {
                    Patterns = ["*.txt"], MimeTypes = ["text/plain"],
                }],
            };

            var file = await provider.SaveFilePickerAsync(options);
            if (file is null) return null;
            await using var stream = await file.OpenWriteAsync();
            // Truncates first, so overwriting a longer file leaves none of its old bytes after the
            // new text.
            stream.SetLength(0);
            var data = new UTF8Encoding(false).GetBytes(message.Text);
            await stream.WriteAsync(data);
            // Only the picked file's name is returned, which the window shows in its status line.
            return file.Name;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or NotSupportedException)
        {
            // Only these three exception types get the warning; any other exception propagates to
            // the caller.
            await Ask.TellAsync(owner, Strings.Get("text.save.failed"), MessageBoxImage.Warning);
            return null;
        }
    }
}
