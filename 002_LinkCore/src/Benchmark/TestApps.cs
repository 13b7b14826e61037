using System;
using System.IO;
using System.Linq;

namespace Link.Core.Benchmark;

/// <summary>An application the test plans can run. Official entries come from the
/// bundled installers; every other entry is a user-registered program.</summary>
public sealed record TestApp(string Id, string Name, string ExePath,
                             TestAppKind Kind, bool Official = false)
{
    /// <summary>True for our own scoring build — the only app whose internal
    /// benchmark loop can score.</summary>
    public bool IsBenchmark => Kind == TestAppKind.DeviceBenchmark;

    /// <summary>Is the exe still on disk?</summary>
    public bool Exists => File.Exists(ExePath);
}

/// <summary>A user-registered test program. No flags — it's an OpenXR title like
/// any other.</summary>
public sealed class UserTestApp
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ExePath { get; set; } = "";
}

/// <summary>Assembling the program list.
///
/// List = official apps + user apps.
/// Official apps = <see cref="OfficialApps.All"/>, each resolved to its exe location;
///   those that can't be located are left out.
/// User apps = <see cref="UserTestApp"/> registrations whose exe exists. A user entry
///   that points at an official exe is skipped so the official entry is the only one.</summary>
public static class TestApps
{
    /// <summary>The Device Benchmark's stable id.</summary>
    public const string BenchmarkId = "device-benchmark";
    public const string BenchmarkName = "Device Benchmark";

    /// <summary>
    /// Builds a fresh list on every call, resolving official apps and hitting the disk each time,
    /// so callers that need it repeatedly should keep the result.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<TestApp> Available(LinkSettings settings)
    {
        var list = new System.Collections.Generic.List<TestApp>();
        // Official apps first, each resolved to its exe.
        foreach (var app in OfficialApps.All())
        {
            // An official app whose location resolves to null is left out instead of being listed
            // with a path that can't be launched.
            var path = OfficialApps.Locate(app, settings).ExePath;
            if (path != null) list.Add(new TestApp(app.Id, app.Name, path, app.Kind, Official: true));
        }
        // User apps — skipped when missing on disk or when they duplicate an official exe.
        foreach (var u in settings.TestApps)
        {
            // User entries always come out as OpenXrApp with Official false, even when the exe
            // happens to be the Device Benchmark.
            var app = FromUser(u);
            // The duplicate check runs against the list built so far, which at this point holds
            // only the official entries. Two user entries with the same exe are both kept.
            if (app.Exists && !list.Any(a => OfficialApps.SamePath(a.ExePath, app.ExePath)))
                list.Add(app);
        }
        return list;
    }

    /// <summary>Pick the player exe out of an install folder WITHOUT launching
    /// anything. Scans the directory's own top-level exes, skips the
    /// UnityCrashHandler, and prefers the exe that has a Unity data folder next to it.
    /// Null when the directory doesn't exist or holds no recognisable player.</summary>
    public static string? FindPlayerExe(string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            // The list is sorted by name, ignoring case, so the pick is deterministic when several
            // exes have a _Data folder next to them.
            var cand = Directory.GetFiles(dir, "*.exe")
                .Where(f => !Path.GetFileName(f).StartsWith(
                    "UnityCrashHandler", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            // Prefer the exe Unity publishes ITS data folder for (<X>_Data next to it).
            // A cheap file-existence test, no process spawned, no exe opened.
            return cand.FirstOrDefault(f => Directory.Exists(Path.Combine(
                       dir, Path.GetFileNameWithoutExtension(f) + "_Data")))
                ?? (cand.Count == 1 ? cand[0] : null);
        }
        catch { return null; }
    }

    /// <summary>Is a path one of the OFFICIAL titles? Those must never be saved into
    /// the custom-program list — that would show the same program twice.</summary>
    public static bool IsOfficialExe(LinkSettings settings, string path)
        => OfficialApps.All().Any(o => OfficialApps.SamePath(
            OfficialApps.Locate(o, settings).ExePath, path));

    /// <summary>Drops any SAVED custom program that is currently one of the official
    /// apps. Returns true if anything was dropped.</summary>
    public static bool DropDuplicatesOfOfficial(LinkSettings settings)
        => settings.TestApps.RemoveAll(u => IsOfficialExe(settings, u.ExePath)) > 0;

    /// <summary>
    /// Goes through Available, so an id whose exe is missing, or a user entry that shadows an
    /// official exe, is never found.
    /// </summary>
    public static TestApp? Find(LinkSettings settings, string id)
        => Available(settings).FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));

    // ---- User apps (registration) ----------------------------------------

    public static TestApp FromUser(UserTestApp u)
        => new(u.Id,
               string.IsNullOrWhiteSpace(u.Name) ? NameFromExe(u.ExePath) : u.Name,
               u.ExePath, TestAppKind.OpenXrApp);

    /// <summary>Is this path the Device Benchmark? (Recognised by its file name.)</summary>
    public static bool IsBenchmarkExe(string path)
        => Path.GetFileName(path).Equals(OfficialApps.BenchmarkExeName, StringComparison.OrdinalIgnoreCase);

    /// <summary>Register an app by its exe path — no flags to set (identity is the
    /// path). Dedupes by full path.</summary>
    public static UserTestApp Add(LinkSettings settings, string exePath)
    {
        // GetFullPath throws on an empty or invalid path, and this method does not catch it.
        var full = Path.GetFullPath(exePath);
        // Stored paths are normalised again before comparing, so a relative path stored earlier
        // still matches. The comparison ignores case, as Windows paths do.
        var existing = settings.TestApps.FirstOrDefault(a =>
            string.Equals(Path.GetFullPath(a.ExePath), full, StringComparison.OrdinalIgnoreCase));
        // Returns the existing registration unchanged. A second Add never renames the entry or
        // creates a new id.
        if (existing != null) return existing;

        // The id depends only on the full path, so removing an app and adding it again gives the
        // same id.
        var u = new UserTestApp
        {
            Id = IdFor(full), Name = NameFromExe(full), ExePath = full
        };
        settings.TestApps.Add(u);
        return u;
    }

    /// <summary>Remove a registered app by id. Returns true if one was removed.</summary>
    public static bool Remove(LinkSettings settings, string id)
    {
        // Only user registrations are removed. An official id finds nothing here and returns
        // false.
        return settings.TestApps.RemoveAll(a =>
            string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    /// <summary>One-time settings migration, run at startup.
    /// Returns true if anything changed (caller persists).
    /// • Clears the old <c>BenchmarkSource</c> and the stored Benchmark ExePath.
    /// • A stored Device Benchmark path becomes its location override
    ///   (<see cref="OfficialApps.SetOverride"/>); any other stored path is registered.</summary>
    public static bool MigrateSettings(LinkSettings settings)
    {
        var path = settings.BenchmarkExePath;
        // The values are read before they are cleared, so the change is reported even when the
        // stored path was only whitespace and nothing gets migrated.
        var dirty = path != null || settings.BenchmarkSource != null;
        // Both values are cleared before the path is handled, so a second run does nothing and
        // returns false.
        settings.BenchmarkExePath = null;
        settings.BenchmarkSource = null;
        if (!string.IsNullOrWhiteSpace(path))
        {
            // Benchmark path → its location override.
            if (IsBenchmarkExe(path)) OfficialApps.SetOverride(settings, OfficialApps.Benchmark.Id, path);
            else Add(settings, path);                       // remembered plain-app path
        }
        return dirty;
    }

    /// <summary>Best display name for an arbitrary exe: the PE FileDescription, else
    /// ProductName (a generic "Unity Player" is skipped), else the file name. Cheap
    /// GetVersionInfo read.</summary>
    public static string NameFromExe(string exePath)
    {
        try
        {
            if (File.Exists(exePath))
            {
                var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                // FileDescription is tried before ProductName. The generic "Unity Player" string
                // is skipped in both, so a Unity title falls back to its file name.
                foreach (var s in new[] { fv.FileDescription, fv.ProductName })
                    if (!string.IsNullOrWhiteSpace(s)
                        && !s.Trim().Equals("Unity Player", StringComparison.OrdinalIgnoreCase))
                        return s.Trim();
            }
        }
        catch { /* fall through to file name */ }
        return Path.GetFileNameWithoutExtension(exePath);
    }

    private static string IdFor(string fullPath)
    {
        // The path is lower-cased before hashing, so paths that differ only in case get the same
        // id, matching the case-insensitive dedupe in Add.
        var b = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(fullPath.ToLowerInvariant()));
        // Keeps the first 4 bytes, giving 8 hex chars such as "app-1a2b3c4d". Collisions are
        // possible but unlikely.
        return "app-" + Convert.ToHexString(b, 0, 4).ToLowerInvariant();
    }
}
