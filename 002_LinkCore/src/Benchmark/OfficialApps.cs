/*
 * Finds executables for the known test apps and for any extra app folder under payload/apps. The
 * search prefers a user override path, then the bundled folder, then an input folder in a source
 * checkout found by walking up from the base directory. It also maps an exe path back to a known
 * app. For performance, it scans render log blocks for stretches where FPS, on-time percentage,
 * motion-to-photon time or drop counts cross thresholds, merging breaches of one kind into flags.
 */
using System.IO;
using Link.Core.Logs;

namespace Link.Core.Benchmark;

public sealed record ProgramLocation(OfficialApp App, string? ExePath, ProgramSource? Source, string? OverridePath)
{
    public bool Found => ExePath is not null;

    /// <summary>
    /// True when a path was configured but the lookup fell back to another source because that file
    /// did not exist.
    /// </summary>
    public bool OverrideMissing => OverridePath is not null && Source != ProgramSource.Override;

    public DateTime? Modified
    {
        // Any IO error gives null, so reading this property never throws.
        get { try { return ExePath is not null && File.Exists(ExePath) ? File.GetLastWriteTime(ExePath) : null; } catch { return null; } }
    }
}

public static class OfficialApps
{
    public const string BenchmarkExeName = "Device Benchmark.exe";

    public static string PayloadDir => Path.Combine(AppContext.BaseDirectory, "payload");
    public static string BundledAppsDir => Path.Combine(PayloadDir, "apps");

    public static OfficialApp Benchmark { get; } = new(
        TestApps.BenchmarkId, TestApps.BenchmarkName, TestAppKind.DeviceBenchmark,
        Path.Combine(PayloadDir, "DeviceBenchmark"), new[] { "DeviceBenchmark" });

    public static OfficialApp VfxSamples { get; } = new(
        "vfx-samples", "Visual Effect Graph Samples", TestAppKind.OpenXrApp,
        Path.Combine(BundledAppsDir, "VFXSamples"), new[] { "VFXSamples", "UnityVFX" });

    public static IReadOnlyList<OfficialApp> Known { get; } = new[] { Benchmark, VfxSamples };

    /// <summary>Known apps plus any bundled app folder that isn't one of them.</summary>
    public static IReadOnlyList<OfficialApp> All()
    {
        // Copying leaves Known untouched; extra apps are appended after the known ones, in
        // case-insensitive folder order.
        var all = Known.ToList();
        // Any complete app stowed in payload/apps.
        try
        {
            if (Directory.Exists(BundledAppsDir))
                foreach (var dir in Directory.EnumerateDirectories(BundledAppsDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    // Skips folders that already belong to a known app, so they are not listed
                    // twice.
                    if (Known.Any(k => SamePath(k.BundledDir, dir))) continue;
                    var exe = TestApps.FindPlayerExe(dir);
                    // Folders without a player exe are ignored; payload/apps/MyDemo becomes the id
                    // bundled-mydemo, with no input names.
                    if (exe is not null)
                        all.Add(new OfficialApp("bundled-" + Path.GetFileName(dir).ToLowerInvariant(),
                            TestApps.NameFromExe(exe), TestAppKind.OpenXrApp, dir, null));
                }
        }
        catch { }
        // A directory error stops the scan but keeps the apps already collected.
        return all;
    }

    public static ProgramLocation Locate(OfficialApp app, LinkSettings settings)
    {
        // A blank or whitespace override counts as no override.
        var overridePath = settings.ProgramPaths.TryGetValue(app.Id, out var op) && !string.IsNullOrWhiteSpace(op) ? op : null;
        // An override pointing at a missing file is still carried in the result, so the caller can
        // report it while the search falls through.
        if (overridePath is not null && File.Exists(overridePath))
            return new ProgramLocation(app, overridePath, ProgramSource.Override, overridePath);

        var bundled = TestApps.FindPlayerExe(app.BundledDir);
        if (bundled is not null) return new ProgramLocation(app, bundled, ProgramSource.Bundled, overridePath);
        var repo = FindInRepository(app);
        if (repo is not null) return new ProgramLocation(app, repo, ProgramSource.Repository, overridePath);

        return new ProgramLocation(app, null, null, overridePath);
    }
    public static ProgramLocation LocateBenchmark(LinkSettings settings) => Locate(Benchmark, settings);

    /// <summary>Which known app does this exe look like (Link processes / log source naming).</summary>
    public static OfficialApp? Match(string? exePath)
    {
        // The benchmark has its own exe test; other known apps match their name against the
        // derived name or the bare file name, ignoring case.
        if (TestApps.IsBenchmarkExe(exePath)) return Benchmark;
        var name = TestApps.NameFromExe(exePath);
        var file = Path.GetFileNameWithoutExtension(exePath);
        return Known.FirstOrDefault(k => !k.IsBenchmark
            && (string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k.Name, file, StringComparison.OrdinalIgnoreCase)));
    }

    public static string? RepositoryRoot => s_repoRoot.Value;

    private static string? FindInRepository(OfficialApp app)
    {
        var root = RepositoryRoot;
        if (root is null) return null;
        // Input names are tried in order and the first hit wins, e.g.
        // root/installer/input/VFXSamples before root/installer/input/UnityVFX.
        foreach (var name in app.InputNames ?? Array.Empty<string>())
        {
            var found = FindPlayerShallow(Path.Combine(root, "installer", "input", name));
            if (found is not null) return found;
        }
        return null;
    }

    private static string? FindPlayerShallow(string dir)
    {
        // Looks in the folder itself, then one level of subfolders in case-insensitive order, and
        // no deeper.
        var exe = TestApps.FindPlayerExe(dir);
        if (exe is not null) return exe;
        try
        {
            if (!Directory.Exists(dir)) return null;
            foreach (var sub in Directory.EnumerateDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var e = TestApps.FindPlayerExe(sub);
                if (e is not null) return e;
            }
        }
        catch { }
        return null;
    }

    public static void SetOverride(LinkSettings settings, string id, string? path)
    {
        // A null or blank path clears the override; anything else is stored as an absolute path,
        // with relative paths resolved against the current directory.
        if (string.IsNullOrWhiteSpace(path)) settings.ProgramPaths.Remove(id);
        else settings.ProgramPaths[id] = Path.GetFullPath(path);
    }

    internal static bool SamePath(string? a, string? b)
    {
        if (a is null || b is null) return false;
        // Trailing backslashes are trimmed so C:\a\ equals C:\a; if GetFullPath throws, the raw
        // strings are compared instead.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Computed once per process on first use of RepositoryRoot.
    /// </summary>
    private static readonly Lazy<string?> s_repoRoot = new(() =>
    {
        // Walk up from the app folder to the folder with the solution file.
        try
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Checks the base directory and at most seven ancestors, stopping early at the drive
            // root.
            for (var i = 0; dir is not null && i < 8; i++, dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "DorviviaGlassesLink.slnx"))) return dir.FullName;
        }
        catch { }
        return null;
    });
}

public sealed record PerfThresholds(double FpsBelowPctOfRefresh = 90, double OnTimeBelowPct = 95, double M2pAboveMs = 30, int DropsPerSecond = 1);

public sealed record PerfFlag(PerfFlagKind Kind, double StartSeconds, double EndSeconds, double Worst, double Threshold)
{
    /// <summary>
    /// Whole-second inclusive span, at least 1: start 10 and end 13 give 4, a single breach gives
    /// 1.
    /// </summary>
    public double Seconds => Math.Max(1, EndSeconds - StartSeconds + 1);

    public string Text => Kind switch
    {
        PerfFlagKind.Fps   => Link.Core.Localization.L.F("perf.flag.fps",   F(Threshold), F(Worst), F(Seconds)),
        PerfFlagKind.OnTime => Link.Core.Localization.L.F("perf.flag.onTime", F(Threshold), F(Worst), F(Seconds)),
        PerfFlagKind.M2p   => Link.Core.Localization.L.F("perf.flag.m2p",   F(Threshold), F(Worst, "0.0"), F(Seconds)),
        _                   => Link.Core.Localization.L.F("perf.flag.drops", F(Threshold), F(Worst), F(Seconds)),
    };

    /// <summary>
    /// Invariant culture keeps the decimal point fixed whatever the user's locale.
    /// </summary>
    private static string F(double v, string format = "0") => v.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
}

public static class PerfFlags
{
    /// <summary>Breaches this close together count as one flag.</summary>
    public const double MergeGapSeconds = 2;

    /// <summary>All windows that cross a threshold, in time order with nearby ones merged.</summary>
    public static IReadOnlyList<PerfFlag> Find(IReadOnlyList<RenderLogBlock> blocks, DateTime startUtc,
        PerfThresholds t, int? refreshHz)
    {
        var flags = new List<PerfFlag>();
        // A missing or non-positive refresh rate counts as 90 Hz; with defaults the limit is 90 ×
        // 90 / 100 = 81 fps, or 108 at 120 Hz.
        var fpsLimit = (refreshHz is > 0 ? refreshHz.Value : 90) * t.FpsBelowPctOfRefresh / 100.0;

        // Merge a new breach into the previous flag of the same kind if close; else start a new one.
        void Scan(PerfFlagKind kind, bool on, double limit, Func<RenderLogBlock, double?> value, bool low,
                  bool inclusive = false)
        {
            if (!on) return;
            PerfFlag? open = null;
            foreach (var b in blocks)
            {
                if (value(b) is not { } v) continue;
                // Low kinds breach when v < limit; high kinds when v > limit, or v >= limit if
                // inclusive, so one drop already breaches DropsPerSecond = 1.
                if (low ? v >= limit : inclusive ? v < limit : v <= limit) continue;
                var t = (b.ArrivedUtc - startUtc).TotalSeconds;
                // Breaches at 10, 11.5 and 13 form one flag from 10 to 13, while one at 16 starts
                // a new flag because 16 − 13 > 2; Worst keeps the minimum for low kinds and the
                // maximum for high ones.
                if (open is not null && t - open.EndSeconds <= MergeGapSeconds)
                    open = open with { EndSeconds = t, Worst = low ? Math.Min(open.Worst, v) : Math.Max(open.Worst, v) };
                else
                {
                    if (open is not null) flags.Add(open);
                    open = new PerfFlag(kind, t, t, v, limit);
                }
            }
            // Flushes the last open flag of this kind.
            if (open is not null) flags.Add(open);
        }

        // A kind with a zero or negative threshold is skipped; blocks with no or zero FPS are
        // ignored.
        Scan(PerfFlagKind.Fps,    t.FpsBelowPctOfRefresh > 0, fpsLimit,           b => b.AppFps is > 0 ? b.AppFps : null, low: true);
        // Percent of frames on time: 57 of 60 gives 95, which is not below the default 95 and is
        // not flagged.
        Scan(PerfFlagKind.OnTime, t.OnTimeBelowPct > 0,       t.OnTimeBelowPct,   b => b is { OnTime: { } n, DrawTop: > 0 } ? 100.0 * n / b.DrawTop!.Value : null, low: true);
        Scan(PerfFlagKind.M2p,    t.M2pAboveMs > 0,           t.M2pAboveMs,       b => b.M2pAvg, low: false);
        Scan(PerfFlagKind.Drops,  t.DropsPerSecond > 0,       t.DropsPerSecond,   b => b.DropTotal, low: false, inclusive: true);

        // Flags are collected kind by kind, so sorting interleaves them by time; the stable sort
        // keeps ties in the order Fps, OnTime, M2p, Drops.
        return flags.OrderBy(f => f.StartSeconds).ToList();
    }
}
