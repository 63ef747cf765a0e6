using System;
using Microsoft.Win32;

namespace BrivaTia.Foundation;

// Starting with Windows through the current user's Run value.
public static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// Tests must not touch the real Run key; tests set this to redirect.
    internal static bool? ForTests { get; set; }

    public static bool IsEnabled
    {
        get
        {
            // A value set by tests wins and the registry is never read.
            if (ForTests is { } value) return value;
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled; a missing key or a value of another type
            // reads as off.
            return run?.GetValue("BrivaTia") is string;
        }
    }

    public static void Set(bool enabled)
    {
        // Under tests, Set only records the state, so IsEnabled reads it back.
        if (ForTests is not null) { ForTests = enabled; return; }
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
            // Starts in the background at sign in.
            run.SetValue("BrivaTia", $"\"{Environment.ProcessPath}\" --background");
        else
            run.DeleteValue("BrivaTia", throwOnMissingValue: false);
    }
}
