using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BrivaTia.Client;
using BrivaTia.Client.Resources;
using BrivaTia.Foundation;
using BrivaTia.ViewModels;
using BrivaTia.Views;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace BrivaTia.Pairing;

/// <summary>
/// Asks before a device sends something to us.
/// The window says who is asking, and creates nothing until the person says so.
/// </summary>
public sealed class ReceiveWindow : Window
{
    // Every window still open, so an offer that comes while one is on screen
    // comes to the front once rather than stacking on top of it.
    private static readonly List<ReceiveWindow> s_open = new();

    /// <summary>The windows still open.</summary>
    public static IReadOnlyList<ReceiveWindow> Open => s_open;

    /// <summary>
    /// Comes to the front for each offer a device sends while <paramref name="service"/>
    /// is followed, unless the offer was accepted on its own. Disposing stops following.
    /// </summary>
    public static IDisposable Follow(IBeamService service)
    {
        // Runs on whatever thread raises OfferReceived. It opens at most one window per transfer
        // that is still waiting for an answer.
        void OnOffer(object? sender, TransferOffer offer)
        {
            // Offers that were already accepted get no window at all.
            if (offer.AutoAccepted) { return; }

            // A window that has answered but is still closing does not count, so a repeat offer
            // for that transfer gets a fresh window.
            var open = s_open.FirstOrDefault(w =>
                w._offer.Transfer.TransferId == offer.Transfer.TransferId && !w._answered);
            if (open is not null) { DialogKit.Present(open, MainWindow.Shared); }
            else { DialogKit.Present(new ReceiveWindow(service, offer), MainWindow.Shared); }
        }

        service.OfferReceived += OnOffer;
        // Disposing removes the same local handler that was added here.
        return new Unsubscribe(() => service.OfferReceived -= OnOffer);
    }

    private sealed class Unsubscribe : IDisposable
    {
        private Action? _action;

        public Unsubscribe(Action action) => _action = action;

        public void Dispose() => _action?.Invoke();
    }

    // The current time in the device's deadline units. Swappable, so nobody's tests wait for one.
    internal static Func<long> Now { get; set; } = BeamTime.Now;

    // Where received files go, until the person picks otherwise. Null when there is no setting.
    internal static Func<string?> SettingsFolder { get; set; } = () => null;

    /// <summary>Where the received files will go right now. Changeable.</summary>
    public string Folder { get; private set; }

    public bool IsText { get; }

    public TransferOffer Offer => _offer;

    public Button AcceptButton => _accept;

    private readonly IBeamService _service;
    private readonly TransferOffer _offer;
    private readonly TextBlock _folderText = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _noSpace;
    private readonly TextBlock _countdown;
    private readonly Button _accept;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool _answered;

    internal ReceiveWindow(IBeamService service, TransferOffer offer)
    {
        _service = service;
        _offer = offer;

        // Where this device's received files usually go, when there is one.
        var trusted = service.Devices.FirstOrDefault(device => device.DeviceId == offer.Transfer.DeviceId);
        // The device's own folder comes first, then the setting, then the default. An empty string
        // counts as no folder.
        Folder = !string.IsNullOrEmpty(trusted?.ReceiveDir)
            ? trusted.ReceiveDir!
            : SettingsFolder() is { Length: > 0 } remembered
                ? remembered
                : DefaultFolder();

        var transfer = offer.Transfer;
        IsText = transfer.Kind is TransferKind.Text;
        var title = IsText
            ? Strings.Format("text.offer.title", transfer.DeviceName)
            : Strings.Format("receive.title", transfer.DeviceName);
        DialogKit.Prepare(this, title, 480);

        var body = DialogKit.Column();
        body.Children.Add(DialogKit.Heading(title));

        if (IsText)
        {
            body.Children.Add(DialogKit.Line(
                Strings.Format("text.offer.size", Formats.Size(transfer.TotalBytes))));
            if (transfer.Origin is TransferOrigin.Clipboard)
            {
                body.Children.Add(DialogKit.Quiet(
                    Strings.Format("text.fromClipboard", transfer.DeviceName), gap: 6));
            }
            body.Children.Add(DialogKit.Quiet(Strings.Get("text.offer.note"), gap: 6));
        }
        else
        {
            // At least the entries said on top of the size, so the two never
            // disagree ("1 file" above a list of two).
            var entries = Math.Max(transfer.EntryCount, offer.TopLevel.Count);
            body.Children.Add(DialogKit.Line(
                Strings.Count("receive.text", entries, Formats.Size(transfer.TotalBytes))));

            var names = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var name in offer.TopLevel.Take(5))
            {
                names.Children.Add(new TextBlock
                {
                    Text = name,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(12, 1, 0, 1),
                });
            }
            // Only the first five names are listed. With 8 entries and 5 shown, the line says 3
            // more. The count comes from entries, so it can exceed the names sent.
            if (entries > 5)
            {
                names.Children.Add(Ui.Secondary(Strings.Count("receive.more", entries - 5), 12, 2));
            }
            body.Children.Add(names);
        }

        // Why we are asked, in plain words, when the host put it in the transfer.
        var why = Reason(transfer);
        if (why is not null)
        {
            var reason = DialogKit.Quiet(why, gap: 10);
            AutomationProperties.SetAutomationId(reason, "askReason");
            body.Children.Add(reason);
        }

        var change = DialogKit.Plain(Strings.Get("common.change"), () => _ = Choose());
        var folderRow = Ui.Row(Strings.Get("receive.saveTo"), change: change);
        // Throws InvalidCastException if the row's first child is not a StackPanel.
        var saveBody = (StackPanel)folderRow.Children[0];
        saveBody.Children.Add(_folderText);
        Palette.Brush(_folderText, TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        _folderText.FontSize = 12;
        var saveTo = Ui.Card(folderRow);
        saveTo.Margin = new Thickness(0, 14, 0, 0);

        // Text is pasted, not saved, so there is nowhere to save it to.
        if (!IsText) { body.Children.Add(saveTo); }

        _noSpace = DialogKit.ErrorLine();
        body.Children.Add(_noSpace);

        // The device's deadline, when it set one. The count is shown plainly, and
        // spoken at a handful of the times for a person who cannot see it.
        _countdown = DialogKit.Quiet("", gap: 10);
        _countdown.IsVisible = false;
        body.Children.Add(_countdown);

        var decline = DialogKit.Plain(Strings.Get("receive.decline"), () => _ = Answer(false));
        decline.IsCancel = true;
        _accept = DialogKit.Accent(Strings.Get("receive.accept"), () => _ = Answer(true));
        _accept.IsDefault = true;
        var footerBorder = DialogKit.Footer(out var footer);
        DialogKit.FillFooter(footer, null, decline, _accept);
        Content = DialogKit.Layout(body, footerBorder);

        // Runs after _noSpace and _accept exist, because it sets both.
        UpdateFolder();
        s_open.Add(this);
        // Declining by closing passes closing: true, so Answer does not call Close again. A
        // timeout sets _answered first, so it sends no decline.
        Closing += (_, _) => { if (!_answered) { _ = Answer(false, closing: true); } };
        // Unhooking on Closed lets the service drop this window and lets Follow stop finding it.
        Closed += (_, _) =>
        {
            _clock.Stop();
            _service.TransferUpdated -= OnTransferUpdated;
            s_open.Remove(this);
        };
        _service.TransferUpdated += OnTransferUpdated;
        StartCountdown();
    }

    /// <summary>
    /// Receive Files, ~/Downloads/BrivaTia.
    ///
    /// Where the platform says Downloads is, not the <c>~/Downloads</c> guess, so a
    /// computer whose Downloads lives elsewhere puts received files where everything
    /// else on that computer expects them. XDG_DOWNLOAD_DIR overrides it (a test and a
    /// person who set it on purpose both want that), then the config's own line, then
    /// the old guess is what there is to fall back on.
    /// </summary>
    public static string DefaultFolder() =>
        Path.Combine(DownloadFolder(), "BrivaTia");

    private static string DownloadFolder()
    {
        var overridden = Environment.GetEnvironmentVariable("XDG_DOWNLOAD_DIR");
        // Relative values are ignored, here and in the config file.
        if (overridden is { Length: > 0 } && Path.IsPathRooted(overridden)) { return overridden; }

        try
        {
            var config = Path.Combine(AppInfo.ConfigHome, "user-dirs.dirs");
            if (File.Exists(config))
            {
                foreach (var line in File.ReadLines(config))
                {
                    const string key = "XDG_DOWNLOAD_DIR=";
                    // The first line that starts with the key and gives a rooted path wins.
                    if (!line.StartsWith(key, StringComparison.Ordinal)) { continue; }

                    // Only the literal $HOME is replaced. A line reading "$HOME/Dl" becomes Home
                    // followed by /Dl.
                    var value = line[key.Length..].Trim().Trim('"')
                        .Replace("$HOME", AppInfo.Home, StringComparison.Ordinal);
                    if (Path.IsPathRooted(value)) { return value; }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return Path.Combine(AppInfo.Home, "Downloads");
    }

    /// <summary>Free space where <paramref name="folder"/> is. Changeable, for the test.</summary>
    internal static Func<string, long>? FreeSpaceForTests { get; set; }

    private void UpdateFolder()
    {
        _folderText.Text = Folder;
        ToolTip.SetTip(_folderText, Folder);
        AutomationProperties.SetName(_folderText, Folder);

        // Text has no folder, so -1 skips the check.
        var free = IsText ? -1 : FreeSpace(Folder);
        // A negative value means the space is unknown, and then accepting is never blocked.
        var fits = free < 0 || free >= _offer.Transfer.TotalBytes;
        // With 300 MB free and 500 MB offered, the line says 200 MB short. It is only shown when
        // the offer does not fit.
        _noSpace.Text = Strings.Format("receive.noSpace", Formats.Size(Math.Max(0, _offer.Transfer.TotalBytes - free)));
        _noSpace.IsVisible = !fits;
        _accept.IsEnabled = fits;
    }

    private static long FreeSpace(string folder)
    {
        if (FreeSpaceForTests is { } fake) { return fake(folder); }

        try
        {
            // The folder may not exist yet, so the nearest folder that does is checked.
            var where = new DirectoryInfo(Path.GetFullPath(folder));
            // Walks up to the nearest existing ancestor. If none exists, the result is -1, meaning
            // unknown.
            while (where is not null && !where.Exists) { where = where.Parent; }
            return where is null ? -1 : new DriveInfo(where.FullName).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    private async Task Choose()
    {
        try
        {
            // The picker starts in the current folder only if that folder exists.
            var start = Directory.Exists(Folder)
                ? await StorageProvider.TryGetFolderFromPathAsync(Folder)
                : null;
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Strings.Get("receive.saveTo"),
                AllowMultiple = false,
                SuggestedStartLocation = start,
            });
            // Cancelling the picker keeps the current folder.
            if (folders.Count == 0) { return; }

            var chosen = folders[0].TryGetLocalPath();
            // A pick with no local path is ignored.
            if (chosen is null) { return; }

            Folder = chosen;
            UpdateFolder();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            App.Log(ex);
        }
    }

    /// <summary>
    /// Why we are asked, in plain words, or null when the host did not say.
    /// </summary>
    public static string? Reason(TransferInfo transfer) => transfer.AskReason switch
    {
        AskReason.Policy => Strings.Get("receive.reason.policy"),
        AskReason.DevicePolicy => Strings.Format("receive.reason.devicePolicy", transfer.DeviceName),
        AskReason.Guest => Strings.Get("receive.reason.guest"),
        AskReason.NoFolder => Strings.Get("receive.reason.noFolder"),
        AskReason.OverSizeLimit => Strings.Get("receive.reason.overSize"),
        AskReason.OverBudget => Strings.Get("receive.reason.overBudget"),
        _ => null,
    };

    /// <summary>The count-down, for a test.</summary>
    internal string CountdownText => _countdown.Text ?? "";

    private void StartCountdown()
    {
        // With no deadline the clock is never hooked up or started.
        if (_offer.Transfer.AnswerBy is null) { return; }

        _countdown.IsVisible = true;
        _clock.Tick += (_, _) => Tick();
        Tick();
        // The first tick may already find the deadline past and close the window, so the clock
        // starts only if the window is still unanswered.
        if (!_answered) { _clock.Start(); }
    }

    /// <summary>One second of it: the count, and the close once time is up.</summary>
    internal void Tick()
    {
        if (_offer.Transfer.AnswerBy is not { } by || _answered) { return; }

        // Clamped so that a deadline already gone shows 0 rather than a negative count. With by =
        // 1000 and Now = 995, left is 5 and is announced.
        var left = Math.Max(0, by - Now());
        _countdown.Text = Strings.Count("receive.window", left);
        // Only these exact values are announced, so a tick that skips one of them says nothing.
        if (left is 5 or 10 or 30) { AutomationProperties.SetName(_countdown, _countdown.Text); }
        if (left == 0) { EndWithoutAnswer(); }
    }

    private void OnTransferUpdated(object? sender, TransferInfo transfer)
    {
        // The host has moved on without our answer.
        if (transfer.TransferId == _offer.Transfer.TransferId && Ended(transfer)) { EndWithoutAnswer(); }
    }

    /// <summary>
    /// Any state other than Waiting counts as over.
    /// </summary>
    private static bool Ended(TransferInfo transfer) => transfer.State is not TransferState.AwaitingAcceptance;

    /// <summary>Whether it is over, as far as we can see without our own reply.</summary>
    private bool HasEnded()
    {
        var transfer = _service.Transfers.FirstOrDefault(t => t.TransferId == _offer.Transfer.TransferId);
        // Over when the host says so, or when the device's deadline has passed on our clock.
        return (transfer is not null && Ended(transfer))
            || (_offer.Transfer.AnswerBy is { } by && Now() >= by);
    }

    private string EndedNote()
    {
        // A timeout is either our clock passing the deadline or the host reporting the code
        // "timeout".
        var timedOut = (_offer.Transfer.AnswerBy is { } by && Now() >= by) ||
            _service.Transfers.FirstOrDefault(t => t.TransferId == _offer.Transfer.TransferId)?.Error?.Code is "timeout";
        return timedOut ? Strings.Get("receive.timedOut") : Strings.Get("receive.ended");
    }

    private void EndWithoutAnswer()
    {
        // Shares _answered with Answer, so only one of them ever acts.
        if (_answered) { return; }
        _answered = true;
        _clock.Stop();
        Close();
    }

    internal async Task Answer(bool accept, bool closing = false)
    {
        if (_answered) { return; }
        _answered = true;
        _clock.Stop();
        // Closed before any await, so the window is gone while the reply is sent.
        if (!closing) { Close(); }

        var owner = MainWindow.Shared;
        // Accepting something already over sends nothing and only tells the person. A decline is
        // still sent.
        if (accept && HasEnded())
        {
            await Ask.TellAsync(owner, EndedNote());
            return;
        }

        try
        {
            // The folder is created only once the person accepts.
            if (accept && !IsText) { Directory.CreateDirectory(Folder); }
            // Pasted text has nowhere to go but the clipboard, so it gets no folder.
            await _service.RespondOfferAsync(_offer.Transfer.TransferId, accept,
                accept && !IsText ? Folder : null);
        }
        // The question's deadline is the device's, not ours, so the host can
        // be a few seconds ahead of it while this window still thinks
        // otherwise.
        catch (BeamException ex) when (ex.Code is "not_found" or "invalid_request" or "expired")
        {
            // A decline that arrives too late is dropped silently.
            if (accept) { await Ask.TellAsync(owner, EndedNote()); }
        }
        catch (BeamException ex)
        {
            await Ask.TellAsync(owner, ErrorText.For(ex.Error, _offer.Transfer.DeviceName),
                MessageBoxImage.Warning);
        }
        catch (IOException)
        {
            await Ask.TellAsync(owner, Strings.Format("error.noSpace.local", Folder),
                MessageBoxImage.Warning);
        }
        catch (UnauthorizedAccessException)
        {
            await Ask.TellAsync(owner, Strings.Format("error.write", "", Folder),
                MessageBoxImage.Warning);
        }
    }
}
