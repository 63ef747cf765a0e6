using System.Collections.Generic;
using BrivaTia.Client.Resources;

namespace BrivaTia.Foundation;

/// Every string the settings offer, resolved from the product's string table.
public static class T
{
    /// The keys this process has asked for.
    internal static readonly HashSet<string> Asked = [];

    /// Records a key as asked for.
    static void Note(string key)
    {
        // Asked is locked because strings may be looked up from more than one thread.
        lock (Asked) Asked.Add(key);
    }

    /// English text back to its resource key, built as strings are asked for: a
    /// control picks its word at click time (Pause/Resume, On/Off) and takes the
    /// key with it for the change event, so bindings and the sync update only the
    /// named controls.
    static readonly Dictionary<string, string> Keys = [];

    static void Remember(string text, string key)
    {
        lock (Keys)
        {
            // When two keys share one English text, the ordinally smaller key is kept whatever
            // order they arrive in, so KeyOf gives the same answer in every run.
            if (!Keys.TryGetValue(text, out var seen) || string.CompareOrdinal(key, seen) < 0)
                Keys[text] = key;
        }
    }

    internal static string KeyOf(string text)
    {
        // Null for a text never returned by Get; Format, Count and New do not feed this map.
        lock (Keys) return Keys.TryGetValue(text, out var key) ? key : null;
    }

    public static string Get(string key)
    {
        Note(key);
        // Get both records the key and maps the text back; New and NewFormat do neither.
        var text = Strings.Get(key);
        Remember(text, key);
        return text;
    }

    public static string Format(string key, params object[] values)
    {
        Note(key);
        return Strings.Format(key, values);
    }

    public static string Count(string key, long count, params object[] more)
    {
        Note(key);
        return Strings.Count(key, count, more);
    }

    /// Looks a key up without recording it as asked for.
    public static string New(string key) => Strings.Get(key);

    public static string NewFormat(string key, params object[] values) =>
        Strings.Format(key, values);

    /// <summary>
    /// True only when the string table holds the key, without recording it as asked for.
    /// </summary>
    public static bool Has(string key) => Strings.Find(key) is not null;
}
