namespace Link.Core.Updates;

/// <summary>
/// The install logs, <c>install-&lt;version&gt;.log</c>, named by the version being installed.
/// Listing, selection and pruning are plain file I/O.
/// </summary>
public static class UpdateLogs
{
    /// <summary>Install logs kept after each successful upgrade.</summary>
    public const int Keep = 3;

    /// <summary>Every install log in <paramref name="dir"/>, newest first. Never null.</summary>
    public static IReadOnlyList<FileInfo> List(string dir)
    {
        // A missing or unreadable directory gives an empty list, so callers never need a null or
        // exception check.
        try
        {
            // Order is by last write time, not by the version in the name, so a log rewritten
            // later counts as newer.
            return Directory.Exists(dir)
                ? new DirectoryInfo(dir).GetFiles("install-*.log")
                                        .OrderByDescending(f => f.LastWriteTimeUtc).ToList()
                : new List<FileInfo>();
        }
        catch { return Array.Empty<FileInfo>(); }
    }

    public static FileInfo? Latest(string dir) => List(dir).FirstOrDefault();

    /// <summary>True for a log from the version now running, or a newer one. Anything older
    /// is left from an earlier run and must not be shown as the result of this update.</summary>
    public static bool IsForThisVersionOrNewer(string fileName, string current)
    {
        if (!fileName.StartsWith("install-", StringComparison.OrdinalIgnoreCase)
            || !fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return false;
        // Strips the prefix and suffix, so "install-1.2.3.log" yields "1.2.3".
        var v = fileName["install-".Length..^".log".Length];
        // A name whose middle is not a version is rejected. An equal version counts as this
        // version.
        return AppVersion.TryParse(v, out _) && AppVersion.Compare(v, current) >= 0;
    }

    /// <summary>Deletes all but the newest <see cref="Keep"/> logs.</summary>
    public static void Prune(string dir)
    {
        // The list is newest first, so Skip keeps the three most recently written logs. With three
        // or fewer, nothing is deleted.
        foreach (var f in List(dir).Skip(Keep))
        { try { f.Delete(); } catch { } }
    }
}

/// <summary>
/// The <c>downloads/</c> cache, one directory per version. Like <see cref="UpdateLogs"/>
/// this is plain file I/O, and every deletion swallows its own errors.
/// </summary>
public static class UpdateDownloads
{
    /// <summary>Leaves only <paramref name="version"/>'s directory.</summary>
    public static void KeepVersion(string dir, string version)
    {
        // Names compare case-insensitively. A missing or unreadable cache directory deletes
        // nothing.
        foreach (var d in VersionDirs(dir))
            if (!string.Equals(d.Name, version, StringComparison.OrdinalIgnoreCase)) Delete(d);
    }

    /// <summary>Leaves <paramref name="fileName"/> (and its <c>.partial</c> download) and
    /// removes everything else in the version's directory.</summary>
    public static void KeepFile(string versionDir, string fileName)
    {
        try
        {
            if (!Directory.Exists(versionDir)) return;
            // Subdirectories are matched by name like files and, if not kept, are deleted
            // recursively.
            foreach (var child in new DirectoryInfo(versionDir).GetFileSystemInfos())
                if (!string.Equals(child.Name, fileName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(child.Name, fileName + ".partial", StringComparison.OrdinalIgnoreCase))
                    Delete(child);
        }
        catch { }
    }

    /// <summary>Removes every directory that is not named after a version newer than
    /// <paramref name="current"/>, including any left by an older client. Returns how many
    /// were removed.</summary>
    public static int RemoveNotNewerThan(string dir, string current)
    {
        var removed = 0;
        // A directory whose name is not a version is removed too, as is the directory of the
        // current version itself.
        foreach (var d in VersionDirs(dir))
            if (!AppVersion.TryParse(d.Name, out _) || AppVersion.Compare(d.Name, current) <= 0)
            { Delete(d); removed++; }
        return removed;
    }

    private static IEnumerable<DirectoryInfo> VersionDirs(string dir)
    {
        // Errors are swallowed here so every public method is a no-op on an unreadable cache.
        try { return Directory.Exists(dir) ? new DirectoryInfo(dir).GetDirectories() : Array.Empty<DirectoryInfo>(); }
        catch { return Array.Empty<DirectoryInfo>(); }
    }

    private static void Delete(FileSystemInfo f)
    {
        try
        {
            if (f is DirectoryInfo d) d.Delete(recursive: true);
            else f.Delete();
        }
        catch { }
    }
}
