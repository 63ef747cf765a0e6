using System;

namespace BrivaTia.Direct;

/// <summary>
/// Builds a prefilled new-idea link into the localized idea board,
/// carrying the app and the install into the submit form.
/// </summary>
public static class WebIdea
{
    public const string App = "beam";

    // Open idea-board locales. Only these get a language path; any other requested
    // language falls back to English.
    static readonly string[] Languages = {
        "en", "de", "fr", "es", "it", "pt-BR", "ja", "ko", "zh-Hans", "zh-Hant", "el"
    };

    public static Uri Address(string app, string language, string install)
    {
        var match = Array.Find(Languages, l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase));
        // Any case matches, so "PT-br" gives "pt-br/"; null, unlisted languages and English use
        // the root path.
        var locale = match is null or "en" ? "" : match.ToLowerInvariant() + "/";
        // Install sits in the fragment, which browsers keep out of the request.
        return new Uri($"https://belsarel.com/{locale}ideas/new?app={Uri.EscapeDataString(app)}#install={install}");
    }
}
