using System.Globalization;
using System.Resources;

namespace BrivaTia.Client.Resources;

/// <summary>
/// Client side strings, picked by culture. A key with no entry falls back to the key itself.
/// </summary>
public static class Strings
{
    public static ResourceManager ResourceManager { get; } =
        new("BrivaTia.Client.Resources.Strings", typeof(Strings).Assembly);

    /// <summary>Which platform a string applies to, "windows", "mac" or "linux".</summary>
    public static string Platform { get; set; } =
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "mac" : "linux";

    /// <summary>
    /// Null means each call follows the thread's current culture.
    /// </summary>
    public static CultureInfo? Culture { get; set; }

    /// <summary>Prefers the platform variant, then the plain entry.</summary>
    public static string? Find(string key) => Lookup($"{key}.{Platform}") ?? Lookup(key);

    /// <summary>Falls back to the key itself.</summary>
    public static string Get(string key) => Find(key) ?? key;
    /// <summary>
    /// Numbers and dates are formatted with the formatting culture, while text lookup uses the UI
    /// culture.
    /// </summary>
    public static string Format(string key, params object[] values) =>
        string.Format(Culture ?? CultureInfo.CurrentCulture, Get(key), values);

    /// <summary>
    /// Picks between <c>key.one</c> and the plain version using the culture's plural rules.
    /// A missing <c>.one</c> entry falls back to the plain one.
    /// </summary>
    public static string Count(string key, long count, params object[] more)
    {
        // Only the "one" category looks up the .one entry; every other category, including zero in
        // English, uses the plain entry.
        var singular = PluralCategory(Culture ?? CultureInfo.CurrentUICulture, count) == "one" ? Find($"{key}.one") : null;
        // The count is always placeholder {0}, so any extra values start at {1}.
        return string.Format(Culture ?? CultureInfo.CurrentCulture, singular ?? Get(key), [count, .. more]);
    }

    /// <summary>
    /// Small built in rule table rather than the full CLDR model, a language not listed
    /// uses the singular for exactly one.
    /// </summary>
    public static string PluralCategory(CultureInfo culture, long count)
    {
        // Negative counts take the same form as their absolute value, so -1 picks the singular.
        var n = Math.Abs(count);
        return culture.TwoLetterISOLanguageName switch
        {
            // No plural in these, always the plain form.
            "ja" or "ko" or "zh" => "other",
            // Zero counts with the singular
            "fr" => n > 1 ? "other" : "one",
            // Zero counts with the singular, except for "pt-PT", which uses the default rule.
            "pt" when culture.Name is not "pt-PT" => n <= 1 ? "one" : "other",
            _ => n == 1 ? "one" : "other",
        };
    }

    /// <summary>
    /// A missing entry and missing resources both come out as null.
    /// </summary>
    private static string? Lookup(string name)
    {
        // If the resource set is missing entirely, the result is the key rather than an exception.
        try
        {
            // Culture, when set, overrides the current UI culture for every lookup.
            return ResourceManager.GetString(name, Culture ?? CultureInfo.CurrentUICulture);
        }
        catch (MissingManifestResourceException) { return null; }
    }
}
