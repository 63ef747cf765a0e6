/*
 * Drives the app's transfer features end to end on the UI thread against a fast fake service:
 * files picked through the main window and sent, incoming file and text offers answered in their
 * receive windows, text checked against its size limit and sent to two devices, clipboard pictures
 * refused, and link classification. Each UI test begins with Started, which returns once trusted
 * devices are listed. It then sets test hooks such as FilePicker.ForTests,
 * ReceiveWindow.SettingsFolder, TextFeature.SaveForTests or Ask.Told, and resets them in a finally
 * block so later tests see the defaults. Every wait polls Until rather than sleeping for a fixed
 * time.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.History;
using BrivaTia.Pairing;
using BrivaTia.Text;
using BrivaTia.ViewModels;
using BrivaTia.Views;
using static BrivaTia.Tests.FakeBeamServiceTests;

namespace BrivaTia.Tests;

/// <summary>The Linux app's sending, receiving and text, through its own windows and models.</summary>
public class AppTransferTests
{
    /// <summary>
    /// Starts the fake service and builds the main model over it, returning only once at least one
    /// trusted device is listed so callers can pick a device at once; the caller owns the service
    /// and must dispose it.
    /// </summary>
    static async Task<(FakeBeamService, MainViewModel)> Started()
    {
        var service = Fast();
        await service.StartAsync();
        var model = new MainViewModel(service);
        await Until(() => model.Devices.Trusted.Count > 0);
        return (service, model);
    }

    [Fact]
    public Task OwnFilesSentToADeviceCompleteAndAreFoundInHistory() => UiThread.Run(async () =>
    {
        var (service, model) = await Started();
        // The discard only holds the disposal, so the service is disposed when the lambda's scope
        // ends, after the window has been closed.
        await using var _ = service;
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "budget.ods");
        await File.WriteAllTextAsync(file, "figures");
        var window = new MainWindow(model);
        window.Show();
        // The picker answers a file request with the one temporary file and a folder request with
        // nothing; the hook is cleared in finally even if the wait times out, so other tests get
        // the real picker.
        FilePicker.ForTests = folder => folder ? [] : [file];
        // Ctrl+O on the window opens the picker, and the test then waits for the send window to
        // show up as SendTo.Current.
        try { window.KeyPress(Key.O, RawInputModifiers.Control, PhysicalKey.O, "o"); await Until(() => SendTo.Current != null); }
        finally { FilePicker.ForTests = null; }

        var send = SendTo.Current!;
        Assert.Equal([file], send.Paths);
        // Picks the first enabled choice whose device is reached locally and directly, and keeps
        // that device so the history entry can be matched to it.
        var (box, device) = send.Choices.First(c => c.Box.IsEnabled && c.Device.Reach == Reach.LocalDirect);
        box.IsChecked = true;
        await send.Send();
        await Until(() => model.Transfers.Completed.Items.Any(i => i.Title == "budget.ods"));

        // The search text is padded with spaces and must still find the completed send of
        // budget.ods to that device today.
        var query = HistoryRules.Query(" budget ", TransferDirection.Send, device.Id, false, null,
            TransferState.Completed, HistoryPeriod.Today, DateTimeOffset.Now);
        var page = await service.ListHistoryAsync(query);
        // The history entry must keep the original source path as well as the device id.
        Assert.Contains(page.Entries, e => e.SourcePaths.Contains(file) && e.DeviceId == device.Id);
        window.Close();
    });

    [Fact]
    public Task AnOfferAcceptedGoesToTheChosenFolderAndADeclinedOneDoesNot() => UiThread.Run(async () =>
    {
        var (service, _) = await Started();
        await using var __ = service;
        // Keeps receive windows following the service's offers until the test ends and the handle
        // is disposed.
        using var follow = ReceiveWindow.Follow(service);
        var chosen = Directory.CreateTempSubdirectory().FullName;
        // The receive window takes its default folder from this hook; the finally block puts back
        // a hook that returns null.
        ReceiveWindow.SettingsFolder = () => chosen;
        try
        {
            // The returned transfer id, asserted non-null, is how each receive window is matched
            // to its offer.
            var accepted = service.SimulateIncomingOffer()!;
            await Until(() => ReceiveWindow.Open.Any(w => w.Offer.Transfer.TransferId == accepted));
            var window = ReceiveWindow.Open.Single(w => w.Offer.Transfer.TransferId == accepted);
            // The window must start on the chosen folder before the offer is answered.
            Assert.Equal(chosen, window.Folder);
            await window.Answer(true);

            var declined = service.SimulateIncomingOffer()!;
            await Until(() => ReceiveWindow.Open.Any(w => w.Offer.Transfer.TransferId == declined));
            await ReceiveWindow.Open.Single(w => w.Offer.Transfer.TransferId == declined).Answer(false);

            // Waits for the accepted transfer to complete; the declined one is then expected in
            // the Failed state.
            await Until(() => service.Transfers.Any(t => t.TransferId == accepted && t.State == TransferState.Completed));
            Assert.Equal(chosen, service.Transfers.Single(t => t.TransferId == accepted).Destination);
            Assert.Equal(TransferState.Failed, service.Transfers.Single(t => t.TransferId == declined).State);
        }
        finally { ReceiveWindow.SettingsFolder = () => null; }
    });

    [Fact]
    public Task AReceivedTextOpensItsWindowAndSaves() => UiThread.Run(async () =>
    {
        var (service, _) = await Started();
        await using var __ = service;
        // Both followers are needed, because the text first arrives as an offer that has to be
        // accepted in a ReceiveWindow before its ReceivedTextWindow opens.
        using var follow = TextFeature.Follow(service);
        using var asks = ReceiveWindow.Follow(service);
        var saved = Path.Combine(Directory.CreateTempSubdirectory().FullName, "note.txt");
        // Saving takes its path from this hook instead of a dialog; Save is expected to return
        // only the file name of that path.
        TextFeature.SaveForTests = _ => saved;
        try
        {
            var id = service.SimulateIncomingText("Gate code 4711")!;
            await Until(() => ReceiveWindow.Open.Any(w => w.Offer.Transfer.TransferId == id));
            await ReceiveWindow.Open.Single(w => w.Offer.Transfer.TransferId == id).Answer(true);
            await Until(() => ReceivedTextWindow.Open.Any(w => w.Message.Text == "Gate code 4711"));
            var window = ReceivedTextWindow.Open.Single(w => w.Message.Text == "Gate code 4711");
            Assert.Equal("note.txt", await window.Save());
            Assert.Equal("Gate code 4711", await File.ReadAllTextAsync(saved));
            window.Close();
        }
        finally { TextFeature.SaveForTests = null; }
    });

    [Fact]
    public Task TextPastTheLimitCannotBeSent() => UiThread.Run(async () =>
    {
        var (service, model) = await Started();
        await using var _ = service;
        // The text is one byte past TextLimits.MaxBytes, since each 'x' is one byte, and the
        // preview opens for the first trusted device.
        var preview = TextSendPreview.Open(model, SendItem.Of(new string('x', TextLimits.MaxBytes + 1)), model.Devices.Trusted[0].Id, null);
        // Checked completes once the preview has measured the text, so Fits and the button are
        // read only after it.
        await preview.Checked;
        Assert.False(preview.Fits);
        Assert.False(preview.SendButton.IsEnabled);
        // Send reports false for text that does not fit, rather than throwing.
        Assert.False(await preview.Send());
        preview.Close();
    });

    [Fact]
    public Task TextSentToTwoDevicesCompletesOnBoth() => UiThread.Run(async () =>
    {
        var (service, model) = await Started();
        await using var _ = service;
        // Two seeded trusted devices are picked by name; the preview opens with the first of them
        // chosen, and the second is ticked by hand.
        var to = model.Devices.Trusted.Where(d => d.Name is "Anna's MacBook" or "Office PC").Select(d => d.Id).ToList();
        var preview = TextSendPreview.Open(model, SendItem.Of("Gate code 4711"), to[0], null);
        await preview.Checked;
        preview.Choices.Single(c => c.Device.Id == to[1]).Box.IsChecked = true;
        Assert.True(await preview.Send());
        // Each device must get its own completed text transfer for the wait to end.
        await Until(() => to.All(id => service.Transfers.Any(t => t.DeviceId == id && t.Kind == TransferKind.Text && t.State == TransferState.Completed)));
    });

    /// <summary>A clipboard that has the focus and holds the given bytes as its picture.</summary>
    sealed class PictureClipboard(byte[] png) : Platform.IClipboardAccess
    {
        public bool IsFocused => true;
        public Task<string?> GetTextAsync() => Task.FromResult<string?>(null);
        /// <summary>
        /// Every read of the picture returns the same bytes, text reads give null and writes do
        /// nothing, so the paste path sees only a picture.
        /// </summary>
        public Task<byte[]?> GetPngAsync() => Task.FromResult<byte[]?>(png);
        public Task SetTextAsync(string text) => Task.CompletedTask;
    }

    [Fact]
    public Task AClipboardPictureThatSaysItIsHugeOrIsNoPictureIsRefused() => UiThread.Run(async () =>
    {
        var (service, model) = await Started();
        await using var _ = service;
        var window = new MainWindow(model);
        window.Show();
        await Until(() => model.CanSend);
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Ask.Told collects each message shown to the user; assigning a fresh list turns the
        // capture on and keeps a reference to read it.
        var told = Ask.Told = [];
        // The real clipboard factory is saved so the finally block can restore it.
        var clipboard = TextFeature.ClipboardFor;
        // Pasted pictures would be stored here, and the last assert checks that no file was left
        // in it.
        TextFeature.ClipboardFolder = Path.Combine(folder, "clipboard");
        // The menu item is found by its automation id rather than its caption, so the lookup does
        // not depend on the language.
        var paste = window.SendMenu.Items.OfType<MenuItem>().Single(i => AutomationProperties.GetAutomationId(i) == "menuSendClipboard");
        try
        {
            // A PNG header that declares 65536 by 65536 pixels, then a 1 by 1 one without the PNG signature.
            byte[] huge = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 1, 0, 0, 0, 1, 0, 0, 8, 6, 0, 0, 0];
            byte[] unsigned = [0, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0];
            // Each picture gets a fresh clipboard, one click and a wait for one more message, so
            // the messages arrive in the same order as the pictures.
            foreach (var png in new[] { huge, unsigned })
            {
                TextFeature.ClipboardFor = _ => new PictureClipboard(png);
                var before = told.Count;
                // Raising the click event runs the same handler a user's click would.
                paste.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Until(() => told.Count > before);
            }
            // The oversized picture gets the too-large message, and the data without a signature
            // gets the empty-clipboard message, as if nothing were there.
            Assert.Equal([Strings.Get("text.clipboard.tooLarge"), Strings.Get("text.clipboard.empty")], told);
            // Passes when the folder was never created or holds no files.
            Assert.False(Directory.Exists(TextFeature.ClipboardFolder) && Directory.EnumerateFiles(TextFeature.ClipboardFolder).Any());
        }
        finally
        {
            Ask.Told = null;
            TextFeature.ClipboardFolder = null;
            TextFeature.ClipboardFor = clipboard;
            window.Close();
        }
    });

    [Fact]
    public void OnlyALinkOnItsOwnIsALink()
    {
        // Surrounding whitespace and a trailing newline still leave a lone link.
        Assert.Equal(TextKind.Link, TextRules.Classify("  https://example.org/a?b=1 \n"));
        // Words around a URL make the whole thing text.
        Assert.Equal(TextKind.Text, TextRules.Classify("see https://example.org/a"));
        // A URL longer than TextRules.MaxLinkLength is classed as text.
        Assert.Equal(TextKind.Text, TextRules.Classify("https://example.org/" + new string('a', TextRules.MaxLinkLength)));
        // A file-scheme URL is classed as text, not as a link.
        Assert.Equal(TextKind.Text, TextRules.Classify("file:///etc/passwd"));
    }
}
