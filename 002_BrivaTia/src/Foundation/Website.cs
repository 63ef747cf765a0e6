using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace BrivaTia.Foundation;

/// The public web addresses the settings point at, in their own language when
/// the site has that folder: Help, What's new, Privacy, Download, Support and
/// Ideas, plus the Coffee jump on the home page.
public static class Website
{
    public const string Home = "https://belsarel.com";
    public const string Product = "beam";

    /// The pages of this product's part of the site.
    public enum Page { Home, Help, WhatsNew, Privacy = 3, Download, Support, Ideas }

    /// The site's language folder for a language code: null for English on the
    /// root, and for a language not among the folders.
    public static string Folder(string language)
    {
        // Underscores and case are normalised, so "pt_BR" finds "pt-br"; null becomes empty and
        // finds no folder.
        var folder = (language ?? "").Replace('_', '-').ToLowerInvariant();
        return Folders.Contains(folder) ? folder : null;
    }

    /// The same for a culture, tried whole then by its parents.
    public static string Folder(CultureInfo culture)
    {
        // The loop stops at the invariant culture, whose name is empty; for example "de-AT" finds
        // no folder and falls back to "de".
        for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
        {
            var folder = Folder(c.Name);
            if (folder is not null) return folder;
        }
        return null;
    }

    /// The site's language folders; English lives on the root.
    static readonly HashSet<string> Folders =
        new() { "de", "fr", "es", "it", "ja", "ko", "pt-br", "zh-hans", "zh-hant" };

    /// A page's address in the given language folder; null is the English root.
    public static string Url(Page page, string folder)
    {
        // Support is the fallback arm, so a Page value without its own arm opens the support page.
        var path = page switch
        {
            Page.Home => Product,
            Page.Help => $"{Product}/help",
            Page.WhatsNew => $"{Product}/whats-new",
            Page.Privacy => $"{Product}/privacy",
            Page.Download => $"{Product}/download",
            Page.Ideas => "ideas",
            _ => "support"
        };
        return folder is null ? $"{Home}/{path}" : $"{Home}/{folder}/{path}";
    }

    /// The Coffee jump on the home page in the culture's language folder.
    public static string CoffeeUrl(CultureInfo culture)
    {
        var folder = Folder(culture);
        return folder is null ? $"{Home}/#coffee" : $"{Home}/{folder}/#coffee";
    }

    /// A page's address in the language folder of a culture.
    public static string Url(Page page, CultureInfo culture) => Url(page, Folder(culture));

    /// Opens a site page in the default browser; tests hook OpenForTests instead.
    internal static Action<string> OpenForTests { get; set; }

    public static void Open(string url)
    {
        if (OpenForTests is { } hook) { hook(url); return; }
        // UseShellExecute hands the address to the default browser; a failed launch is ignored, so
        // clicking a link never throws.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// In the interface language, the rule the whole settings window uses.
    public static void Open(Page page) => Open(Url(page, CultureInfo.CurrentUICulture));
}
