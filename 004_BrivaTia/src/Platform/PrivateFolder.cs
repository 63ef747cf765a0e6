namespace BrivaTia.Platform;

/// <summary>
/// Creating the folders private files are written into at <c>0700</c>, one segment at a time, whatever
/// the process's umask is. A path that somewhere along its length is a symbolic link is not accepted in
/// the folder's place, and what is not inside the asked-for root is not created at all.
/// </summary>
public static class PrivateFolder
{
    const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    /// <summary>Every folder along <paramref name="path"/> below <paramref name="root"/>, each one <c>0700</c>.</summary>
    public static string Ensure(string root, string path)
    {
        // Both paths are made absolute first, so a ".." segment cannot climb out of root
        // unnoticed.
        root = Path.GetFullPath(root);
        path = Path.GetFullPath(path);
        if (!IsInside(root, path))
        {
            throw new ArgumentException("not inside the root", nameof(path));
        }
        // Chain yields root first and the leaf last, root itself included, so each folder is
        // checked before anything is created beneath it.
        foreach (var segment in Chain(root, path))
        {
            var folder = new DirectoryInfo(segment);
            if (folder.Exists && folder.LinkTarget is not null)
            {
                throw new IOException("a symbolic link where a private folder belongs");
            }
            if (!folder.Exists)
            {
                // On Linux the mode passed to CreateDirectory is masked by the process's own umask, so it
                // does not guarantee OwnerOnly on its own; the chmod below is what finishes that promise.
                if (OperatingSystem.IsWindows())
                {
                    Directory.CreateDirectory(segment);
                }
                else
                {
                    Directory.CreateDirectory(segment, OwnerOnly);
                }
            }
            if (!OperatingSystem.IsWindows())
            {
                // The mode is applied to folders that already existed too, tightening any looser
                // mode left on them.
                File.SetUnixFileMode(segment, OwnerOnly);
            }
        }
        return path;
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="root"/> or something below it, by comparing whole segments.</summary>
    public static bool IsInside(string root, string path)
    {
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        path = Path.GetFullPath(path);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The added separator makes the comparison whole-segment: with root "/data/app", the path
        // "/data/app2" is not inside it.
        return path.Equals(root, comparison)
            || path.StartsWith(root + Path.DirectorySeparatorChar, comparison);
    }

    static IEnumerable<string> Chain(string root, string path)
    {
        var chain = new Stack<string>();
        var leaf = Path.TrimEndingDirectorySeparator(path);
        while (IsInside(root, leaf))
        {
            chain.Push(leaf);
            // GetDirectoryName returns null at the filesystem's root, where there is no parent to
            // climb to.
            if (Path.GetDirectoryName(leaf) is not { } parent)
            {
                break;
            }
            leaf = parent;
        }
        return chain;
    }
}
