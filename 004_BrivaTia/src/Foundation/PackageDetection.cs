using System.Diagnostics;

namespace BrivaTia.Foundation;

public enum PackageFormat { Deb, Rpm }

/// <summary>The distribution package the running app was installed from.</summary>
public sealed record InstalledPackage(PackageFormat Format, string Name);

/// <summary>A program to run and its arguments, passed unquoted.</summary>
public sealed record PackageCommand(string Executable, IReadOnlyList<string> Arguments);

/// <summary>Finds out whether the app came from a package, and how a newer one is installed.</summary>
public static class PackageDetection
{
    /// <summary>
    /// The package format whose manager owns <paramref name="processPath"/> under the name
    /// <paramref name="package"/>; null for a run from a build folder or an unpacked archive.
    /// The distribution named in os-release decides which manager is asked first.
    /// </summary>
    public static InstalledPackage? Detect(string? package, string? processPath, string? osRelease, Func<string, string[], string?> run)
    {
        if (string.IsNullOrEmpty(package) || processPath is null || !(processPath.StartsWith("/usr/") || processPath.StartsWith("/opt/")))
            return null;
        var family = (osRelease ?? "").Split('\n')
            .Where(line => line.StartsWith("ID=") || line.StartsWith("ID_LIKE="))
            .SelectMany(line => line[(line.IndexOf('=') + 1)..].Trim('"', ' ').Split(' ')).ToList();
        PackageFormat[] order = family.Any(id => id is "fedora" or "rhel" or "centos" or "suse" or "opensuse")
            ? [PackageFormat.Rpm, PackageFormat.Deb] : [PackageFormat.Deb, PackageFormat.Rpm];
        foreach (var format in order)
        {
            // dpkg answers "name: path" (or "name:arch: path"), rpm the bare name.
            var owner = format == PackageFormat.Deb
                ? run("dpkg-query", ["-S", processPath])?.Split(':')[0].Trim()
                : run("rpm", ["-qf", "--qf", "%{NAME}", processPath])?.Trim();
            if (owner == package) return new(format, package);
        }
        return null;
    }

    /// <summary>What a program printed, or null where it could not run or failed.</summary>
    public static string? Run(string file, string[] arguments)
    {
        try
        {
            var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            using var process = Process.Start(start);
            if (process is null) return null;
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(10_000)) { process.Kill(); return null; }
            return process.ExitCode == 0 ? output.Result : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The running kernel's release, such as "6.1.0-18-amd64".</summary>
    public static string? KernelVersion()
    {
        try { return File.ReadAllText("/proc/sys/kernel/osrelease").Trim(); }
        catch (Exception) { return null; }
    }

    /// <summary>The package manager call that installs <paramref name="path"/> through <paramref name="elevate"/>, or null without either.</summary>
    public static PackageCommand? InstallCommand(PackageFormat format, string path, string elevate, Func<string, string?> which)
    {
        if (which(elevate) is not { } elevator) return null;
        (string Tool, string[] Arguments)[] choices = format == PackageFormat.Deb
            ? [("apt-get", ["install", "-y", path]), ("dpkg", ["-i", path])]
            : [("dnf", ["install", "-y", path]), ("zypper", ["--non-interactive", "install", path]), ("rpm", ["-U", path])];
        foreach (var (tool, arguments) in choices)
            if (which(tool) is { } found) return new(elevator, [found, .. arguments]);
        return null;
    }

    /// <summary>The program's full path on PATH, or null.</summary>
    public static string? Which(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "/usr/sbin:/usr/bin:/sbin:/bin").Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, name)).FirstOrDefault(File.Exists);
}
