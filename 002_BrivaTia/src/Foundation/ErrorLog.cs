namespace BrivaTia.Foundation;

/// <summary>
/// Records which error codes the person met and in which action, so Diagnostics and a support
/// request can tell what went wrong: the last entries in memory, and errors.log in the app's data
/// folder (trimmed to its last 500 lines). Off until App turns it on, so tests write nothing.
/// </summary>
public static class ErrorLog
{
    private const int Keep = 500;
    private static readonly Queue<string> s_recent = new();

    public static bool Enabled { get; set; }

    public static string FilePath => Path.Combine(AppInfo.LocalDataFolder, "errors.log");

    /// <summary>The latest entries, oldest first.</summary>
    public static IReadOnlyList<string> Recent { get { lock (s_recent) return s_recent.ToList(); } }

    public static void Note(string? code, string? action = null)
    {
        if (!Enabled || string.IsNullOrEmpty(code)) return;
        var line = $"{DateTime.Now:u}  {code}" + (action is null ? "" : $"  ({action})");
        lock (s_recent)
        {
            s_recent.Enqueue(line);
            while (s_recent.Count > Keep) s_recent.Dequeue();
            // Never throws: a log that cannot be written is no reason to fail the action.
            try
            {
                Directory.CreateDirectory(AppInfo.LocalDataFolder);
                var lines = File.Exists(FilePath) ? File.ReadLines(FilePath).TakeLast(Keep - 1).ToList() : [];
                lines.Add(line);
                File.WriteAllLines(FilePath, lines);
            }
            catch { }
        }
    }
}
