using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BrivaTia.Client;
using BrivaTia.Foundation;
using BrivaTia.Model;
using BrivaTia.Thumbnails;

namespace BrivaTia.History;

/// <summary>
/// Wat met een rij uit het<b>logboek</b>gebeurt: openen, tonen in de Verkenner, opnieuw proberen,
/// verwijderen en het hele logboek wissen.
/// </summary>
public static class HistoryActions
{
    /// <summary>Het ene afgeleverde bestand, zolang het nog op schijf staat.</summary>
    public static string OpenTarget(HistoryEntry entry)
    {
        // Opening needs a finished beam with exactly one local path; zero or several paths give
        // null.
        if (entry is not { Kind: HistoryKind.Files, State: TransferState.Completed, LocalPaths: [var one] }) return null;
        return File.Exists(one) || Directory.Exists(one) ? one : null;
    }

    /// <summary>Elk bestand<i>én</i>de map dat eraan hing moeten herkend en onschadelijk zijn.</summary>
    public static bool OpensSafely(HistoryEntry entry)
    {
        if (!entry.OpensSafely) return false;
        // An entry without files depends on the entry's own check alone.
        return entry.Files.Count == 0 || entry.Files.All(f => f.OpensSafely);
    }

    /// <summary>Het eerste afgeleverde pad dat nog op schijf staat.</summary>
    public static string Showable(HistoryEntry entry)
    {
        if (entry.Kind != HistoryKind.Files) return null;

        // Paths are tried in stored order; the first that still exists wins, file or folder.
        foreach (var path in entry.LocalPaths)
            if (File.Exists(path) || Directory.Exists(path)) return path;

        // Bij een ontvangst valt het terug op de map waarin de bestanden aankwamen.
        return entry.Direction == TransferDirection.Receive && entry.Destination is { Length: > 0 } folder && Directory.Exists(folder)
            ? folder
            : null;
    }

    /// <summary>
    /// Een uitgaande overdracht die de service in deze sessie nog kent en die mislukt, afgebroken of
    /// onbereikbaar is.
    /// </summary>
    private static bool InSession(HistoryEntry entry, IBeamService service) =>
        entry.Direction == TransferDirection.Send &&
        service.Transfers.Any(t => t.TransferId == entry.TransferId
                                && t.State is TransferState.Failed or TransferState.Cancelled or TransferState.DirectUnavailable);

    /// <summary>
    /// Niet als het al afgeleverd is; anders als het logboek het toestaat of de service de overdracht nog kent.
    /// </summary>
    public static bool CanRetry(HistoryEntry entry, IBeamService service) =>
        entry.State != TransferState.Completed && (entry.CanRetry || InSession(entry, service));

    /// <summary>
    /// Opent het bestand met de standaardtoepassing als het veilig te openen is; anders wordt het
    /// in de Verkenner aangewezen.
    /// </summary>
    public static void Open(HistoryEntry entry, Window owner)
    {
        var path = OpenTarget(entry);
        if (path is null) { Missing(entry, owner); return; }

        // When any part is not judged safe to open, the file is selected in Explorer instead of
        // launched.
        if (!OpensSafely(entry)) { Reveal(path, select: true); return; }

        if (OpenForTests is { } act) { act(path); return; }

        // Shell failures are swallowed: a missing handler or a vanished file leaves the user with
        // no dialog and no crash.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Win32Exception) { }
        catch (InvalidOperationException) { }
        catch (IOException) { }
    }

    /// <summary>Via de shell naar Windows zelf, zodat een misvormd padje de app niet zelf buiten werking stelt.</summary>
    public static void Show(HistoryEntry entry, Window owner)
    {
        var path = Showable(entry);
        if (path is null) { Missing(entry, owner); return; }
        // Select the item when it is a file or one of the delivered paths; a fallback destination
        // folder is opened rather than selected.
        Reveal(path, File.Exists(path) || entry.LocalPaths.Contains(path));
    }

    private static void Reveal(string path, bool select)
    {
        if (ShowForTests is { } act) { act(path); return; }
        // The path is quoted so spaces survive; with /select the comma must follow directly.
        try { Process.Start("explorer.exe", select ? $"/select,\"{path}\"" : $"\"{path}\""); }
        catch (Win32Exception) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Probeert opnieuw: een overdracht uit deze sessie via de service, anders via het logboek.
    /// Een ontbrekende bron of een verdwenen item krijgt een eigen melding.
    /// </summary>
    public static async Task RetryAsync(HistoryEntry entry, IBeamService service, Window owner)
    {
        try
        {
            // A transfer the service still holds this session is retried there; otherwise the log
            // entry is replayed.
            if (InSession(entry, service)) await service.RetryTransferAsync(entry.TransferId);
            else await service.RetryHistoryEntryAsync(entry.EntryId);
        }
        catch (BeamException e) when (e.Code is "source_missing" or "not_found")
        {
            // For a missing source the path from the error is preferred, then the first source
            // path, then the display name.
            var text = e.Code == "source_missing"
                ? T.Format("history.retry.missing", e.Error.Path ?? entry.SourcePaths.FirstOrDefault() ?? entry.DisplayName)
                : T.Get("history.retry.unpaired");
            // Dialogs wait until no window is closing, so they do not appear over a window being
            // torn down.
            WindowClosing.WhenNoneClosing(() => MessageDialog.Show(owner, text, "BrivaTia",
                MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None));
        }
        catch (BeamException error)
        {
            WindowClosing.WhenNoneClosing(() => MessageDialog.Show(owner, ErrorText.For(error.Error, entry.DeviceName), "BrivaTia",
                MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None));
        }
    }

    /// <summary>Verwijdert een item uit het logboek; het bestand zelf wordt niet geraakt.</summary>
    public static Task RemoveAsync(HistoryEntry entry, IBeamService service, Window owner) =>
        BeamModel.Run(() => service.RemoveHistoryEntryAsync(entry.EntryId), owner);

    /// <summary>
    /// Wist het<b>hele</b>logboek. Het vraagt om bevestiging, want dit valt niet terug te draaien.
    /// </summary>
    public static async Task<bool> ClearAsync(IBeamService service, Window owner)
    {
        if (MessageDialog.Ask(owner, T.Get("settings.privacy.clearHistory.title"), T.Get("settings.privacy.clearHistory.text"),
                              MessageBoxImage.Question, MessageBoxResult.Cancel,
                              new(string, MessageBoxResult)[] { (T.Get("history.clear.confirm"), MessageBoxResult.OK), (T.Get("common.cancel"), MessageBoxResult.Cancel) })
            != MessageBoxResult.OK)
            return false;

        var cleared = false;
        // The flag is set only after the clear call returns, so a failure reported by Run leaves
        // it false.
        await BeamModel.Run(async () => { await service.ClearHistoryAsync(); cleared = true; }, owner);

        // Alleen als hij echt leeg is: bij een mislukking staan die er nog gewoon allemaal in.
        if (cleared) ThumbnailService.Shared.Forget();
        return cleared;
    }

    /// <summary>Het bestand zal vast op een apparaat hebben gestaan; het ligt er niet meer.</summary>
    private static void Missing(HistoryEntry entry, Window owner)
    {
        // The first non-empty name found in the entry, else its display name.
        var name = HistoryFilter.Names(entry).FirstOrDefault() ?? entry.DisplayName;
        WindowClosing.WhenNoneClosing(() => MessageDialog.Show(owner, T.Format("attention.missing", name), "BrivaTia",
            MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None));
    }

    /// <summary>Vervangt in tests het openen van een bestand; <c>null</c> laat de shell het doen.</summary>
    internal static Action<string> OpenForTests { get; set; }

    /// <summary>Idem voor<c>Verkenner</c>: een testdouble krijgt het pad letterlijk; <c>null</c> laat de shell het doen.</summary>
    internal static Action<string> ShowForTests { get; set; }
}
