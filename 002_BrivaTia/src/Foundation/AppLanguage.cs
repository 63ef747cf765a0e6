using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace BrivaTia.Foundation;

/// <summary>The interface language: the one chosen in Settings, or Windows' own when none is.</summary>
public static class AppLanguage
{
    /// <summary>The languages the string table has text for, as (tag, name in that language); Settings
    /// puts the entry that follows Windows before them.</summary>
    public static IReadOnlyList<(string Tag, string Name)> Languages =>
    [
        ("en", "English"),
    ];

    /// <summary>Sets the UI culture for every thread from Preferences.Language; an unknown tag is ignored.</summary>
    public static void Apply()
    {
        var tag = Preferences.Shared.Language;
        CultureInfo culture;
        try { culture = string.IsNullOrEmpty(tag) ? CultureInfo.InstalledUICulture : CultureInfo.GetCultureInfo(tag); }
        catch (CultureNotFoundException) { culture = CultureInfo.InstalledUICulture; }
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // WPF formats bindings in the element's Language, which defaults to en-US.
        try
        {
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
        }
        catch (ArgumentException) { /* already overridden by an earlier Apply */ }
    }
}
