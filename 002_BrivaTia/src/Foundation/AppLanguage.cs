using System.Globalization;
using System.Windows;
using System.Windows.Markup;

namespace BrivaTia.Foundation;

/// <summary>The interface language: the one chosen in Settings, or Windows' own when none is.</summary>
public static class AppLanguage
{
    /// <summary>The languages offered, as (tag, name in that language); an empty tag follows Windows.</summary>
    public static IReadOnlyList<(string Tag, string Name)> Languages =>
    [
        ("", T.Get("settings.general.appearance.system")),
        ("en", "English"), ("de", "Deutsch"), ("fr", "Français"), ("es", "Español"), ("it", "Italiano"),
        ("pt-BR", "Português (Brasil)"), ("ja", "日本語"), ("ko", "한국어"),
        ("zh-Hans", "简体中文"), ("zh-Hant", "繁體中文"),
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
