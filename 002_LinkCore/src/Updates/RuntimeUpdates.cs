using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Link.Core.Updates;

/// <summary>The Liquid Runtime component: where its installers live, what is installed, and
/// how it is decided and cleaned up.</summary>
[SupportedOSPlatform("windows")]
public static class RuntimeUpdates
{
    /// <summary>The runtime folder under the components directory.</summary>
    public static string Dir => Path.Combine(LinkPaths.ComponentsDir, LiquidComponent.Runtime);

    /// <summary>Where, under HKLM, the Runtime installer records its version.</summary>
    public const string RegistryKeyPath = @"SOFTWARE\DORVIVIA\Liquid\Runtime";

    /// <summary>The Runtime version the installer last recorded, or null if it never ran.</summary>
    public static string? InstalledVersion()
    {
        try
        {
            // The 64-bit view is asked for explicitly, so a 32-bit process still reads the key the
            // installer wrote.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(RegistryKeyPath);
            // An empty or non-string value counts as not installed, as does any registry error
            // below.
            return key?.GetValue("Version") is string v && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>The Runtime decision against the one installed version.</summary>
    public static ComponentDecision Decide(UpdateManifest manifest, string? installed, Func<string, string?> versionOf)
        => ComponentUpdates.Decide(manifest, [installed], versionOf);

    public static string FileNameFor(string version) => $"DorviviaLiquid-Runtime-{version}.exe";
    public static string LogFor(string version) => Path.Combine(Dir, $"install-{version}.log");

    public static bool KeepOnly(string keep) => ComponentUpdates.KeepOnly(Dir, keep, ".exe");

    /// <summary>Delete staged Runtime installers whose version is invalid or not newer than
    /// <paramref name="installed"/>. Returns how many were removed.</summary>
    public static int RemoveNotNewerThan(string? installed)
        => RemoveNotNewerThan(Dir, installed);

    public static int RemoveNotNewerThan(string dir, string? installed)
    {
        // With nothing installed there is no baseline, so no staged installer is deleted.
        if (installed == null || !Directory.Exists(dir)) return 0;
        var removed = 0;
        foreach (var path in Directory.EnumerateFiles(dir, "DorviviaLiquid-Runtime-*.exe"))
        {
            // The remainder after the fixed prefix is the version, e.g.
            // "DorviviaLiquid-Runtime-1.2.3-4" gives "1.2.3-4".
            var version = Path.GetFileNameWithoutExtension(path)["DorviviaLiquid-Runtime-".Length..];
            // Equal versions are removed too; an unparseable name is removed because it could
            // never be chosen.
            if (!RuntimeVersion.IsValid(version) || RuntimeVersion.Compare(version, installed) <= 0)
            {
                try
                {
                    // A locked file is skipped and left for a later pass; it is not counted.
                    File.Delete(path);
                    removed++;
                }
                catch { }
            }
        }
        return removed;
    }

    /// <summary>Keep only the three newest install logs so the folder does not grow
    /// without bound.</summary>
    public static void PruneLogs()
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            // Newest by write time first, so Skip(UpdateLogs.Keep) leaves the three most recent logs.
            foreach (var file in new DirectoryInfo(Dir).GetFiles("install-*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc).Skip(UpdateLogs.Keep))
            {
                try { file.Delete(); } catch { }
            }
        }
        catch { }
    }
}
