/*
 * Builds the address of the new-idea page, adding a language path segment when the requested
 * language is on the supported list and carrying the install value in the URL fragment.
 */
using System;
using System.Linq;

namespace BrivaTia.Direct;

public static class WebIdea
{
    public const string App = "beam";

    private static readonly string[] Languages = ["en", "de", "fr", "es", "it", "pt-BR", "ja", "ko", "zh-Hans", "zh-Hant"];

    public static Uri Address(string app, string language, string install)
    {
        string? lang = Languages.FirstOrDefault(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase));
        // Null, unmatched and English all get no prefix; for example "PT-BR" matches "pt-BR" and
        // yields "pt-br/".
        string prefix = lang is null or "en" ? "" : lang.ToLowerInvariant() + "/";
        return new Uri($"https://belsarel.com/{prefix}ideas/new?app={Uri.EscapeDataString(app)}#install={install}");
    }
}
