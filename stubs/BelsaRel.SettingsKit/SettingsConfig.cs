// A stand-in for the maker's settings library BelsaRel.SettingsKit, which is not in this repo: what
// a settings window is told — its sections, its texts, the app it belongs to and its links.
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace BelsaRel.SettingsKit;

/// <summary>Everything one opening of the settings shows.</summary>
public sealed class SettingsConfig
{
    public IReadOnlyList<SettingsSection> Sections { get; init; } = [];
    public SettingsTexts Texts { get; init; } = new();
    public SettingsAppInfo App { get; init; } = new();
    /// <summary>Opens a link in place of the system's browser when set.</summary>
    public Action<string>? OpenUrl { get; init; }
}

/// <summary>One entry of the section list; its page is built afresh each time it is chosen.</summary>
public sealed record SettingsSection(string Id, string Title, SettingsIcon Icon, Func<SettingsView, Control> Build);

public sealed record SettingsLink(string Title, string Url);

/// <summary>A glyph out of an icon font.</summary>
public sealed record SettingsIcon(string Text, FontFamily Font)
{
    public static SettingsIcon Glyph(string glyph, FontFamily font) => new(glyph, font);
}

public sealed class SettingsTexts
{
    public string Close { get; init; } = "Close";
    public string Settings { get; init; } = "Settings";
    public string Sections { get; init; } = "Sections";
    public string Coffee { get; init; } = "";
    /// <summary>Holds {0} for the version.</summary>
    public string VersionFormat { get; init; } = "{0}";
    public string Links { get; init; } = "";
    public string Privacy { get; init; } = "";
    public string PrivacyLabel { get; init; } = "";
    public string PrivacyText { get; init; } = "";
}

public sealed class SettingsAppInfo
{
    public Bitmap? Icon { get; init; }
    public Bitmap? IconDark { get; init; }
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string Description { get; init; } = "";
    public string? CoffeeUrl { get; init; }
    public IReadOnlyList<SettingsLink> Links { get; init; } = [];
    public SettingsLink? PrivacyPolicy { get; init; }
}

/// <summary>Addresses on the maker's web site, in the reader's language.</summary>
public static class SettingsWeb
{
    const string Site = "https://belsarel.com/";

    /// <summary>"beam/help" in "de-CH" gives https://belsarel.com/de/beam/help.</summary>
    public static string Page(string page, string language) =>
        Site + (language.Split('-')[0] is { Length: 2 } code ? code.ToLowerInvariant() : "en") + "/" + page;

    public static SettingsLink Support(string title, string language) => new(title, Page("support", language));
}
