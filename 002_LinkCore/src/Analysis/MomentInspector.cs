/*
 * Turns one moment of a recorded session into a MomentReport. It snaps the requested time to the
 * nearest render-log block, parses every block's text into numeric stats, and compares the current
 * block's metrics with a median taken from neighbouring blocks. Inspect drives the flow: Stats,
 * Get and Typical supply values, Deviates flags outliers, and a series of rules turns metrics,
 * late frames, SLAM stalls and nearby session events into localized insights. When no block lies
 * within snapping distance, only events and the neighbouring block times are reported. Insights
 * end up ordered by severity, keeping insertion order within each severity.
 */
using System.Globalization;
using Link.Core.Localization;
using Link.Core.Logs;
using Link.Core.Monitoring;
using Link.Core.Reports;

namespace Link.Core.Analysis;

public static class MomentInspector
{
    /// <summary>
    /// Largest distance in seconds at which a request snaps to a block; also the largest gap at
    /// which the preceding block supplies the "previous" metric values.
    /// </summary>
    private const double SnapSeconds = 2.5;
    /// <summary>
    /// Session events within ±5 s of the moment are listed in the report.
    /// </summary>
    private const double EventWindow = 5;
    /// <summary>
    /// Only events within ±3 s of the moment also become insights.
    /// </summary>
    private const double InsightEventWindow = 3;
    /// <summary>
    /// Moments less than 5 s after the first block's time get a startup note.
    /// </summary>
    private const double StartupSeconds = 5;
    /// <summary>
    /// Number of qualifying blocks Typical takes on one side of the current block.
    /// </summary>
    private const int TypicalWindow = 10;

    /// One session report plus the requested time in seconds.
    public static MomentReport Inspect(SessionReport r, double seconds)
        => Inspect(r.Blocks, r.Events, r.Origin, r.StartedUtc, r.PlanKind, seconds);

    public static MomentReport Inspect(
        IReadOnlyList<RenderLogBlock> blocks,
        IReadOnlyList<SessionEvent> sessionEvents,
        DateTime origin,
        DateTime? startedUtc,
        string planKind,
        double seconds)
    {
        // Seconds relative to origin; times before origin give negative values.
        double Rel(DateTime utc) => (utc - origin).TotalSeconds;
        var times = blocks.Select(b => Rel(b.ArrivedUtc)).ToList();

        // Example: with blocks at 10.0 and 12.0, a request for 14.0 snaps to 12.0, but a request
        // for 15.0 is 3.0 away from 12.0, so it keeps t = 15.0 and is not snapped.
        var idx = Nearest(times, seconds);
        var snapped = idx >= 0 && Math.Abs(times[idx] - seconds) <= SnapSeconds;
        var t = snapped ? times[idx] : seconds;

        // Offsets are event time minus t, rounded to 0.1 s, so negative offsets lie before the
        // moment; events of kind "monitor" are excluded.
        var events = sessionEvents
            .Where(e => e.Kind != "monitor")
            .Select(e => new MomentEvent(
                Math.Round(Rel(DateTimeOffset.FromUnixTimeMilliseconds(e.EpochMs).UtcDateTime) - t, 1),
                e.Message, e.IsProblem))
            .Where(e => Math.Abs(e.Offset) <= EventWindow)
            .OrderBy(e => e.Offset)
            .ToList();

        var insights = new List<MomentInsight>();

        // Here idx is negative only when there are no blocks at all, so neighbour times are
        // offered whenever any block exists.
        if (!snapped)
        {
            insights.Add(new(FindingSeverity.Warning, L.T("moment.noData")));
            AddEventInsights(events, insights);
            // Clock is null when the session start time is unknown.
            return new MomentReport
            {
                Seconds = t,
                Clock = startedUtc?.AddSeconds(t).ToLocalTime().ToString("HH:mm:ss"),
                Insights = Sorted(insights),
                Events = events,
                PreviousSeconds = idx < 0 ? null : Neighbor(times, t, -1),
                NextSeconds = idx < 0 ? null : Neighbor(times, t, +1)
            };
        }

        var b = blocks[idx];
        // Stats are parsed for every block because Typical reads the values of neighbouring
        // blocks.
        var stats = blocks.Select(Stats).ToList();
        var cur = stats[idx];
        var prevIdx = idx > 0 && times[idx] - times[idx - 1] <= SnapSeconds ? idx - 1 : (int?)null;

        var lateFrames = b.LateFrames;
        var slamStalls = b.SlamStalls;
        var windowDrops = b.WindowDrops;

        // --- Metrics + deviation from the typical block ---------------------------
        var metrics = new List<MomentMetric>();
        // A metric is dropped only when current, previous and typical values are all missing; the
        // list order follows s_metrics.
        foreach (var def in s_metrics)
        {
            var value = Get(cur, def.Key);
            var previous = prevIdx is { } p ? Get(stats[p], def.Key) : null;
            var typical = Typical(blocks, stats, idx, def);

            if (value is null && previous is null && typical is null) continue;

            // A deviation needs both the current and the typical value.
            var deviates = value is not null && typical is not null && Deviates(value.Value, typical.Value, def);
            metrics.Add(new(def.Key, L.T(def.LabelKey),
                def.Unit == "frames" ? L.T("moment.unit.frames") : def.Unit,
                value, previous, typical, deviates));
        }

        AddEventInsights(events, insights);

        foreach (var windowDrop in windowDrops)
            insights.Add(new(FindingSeverity.Critical, L.F("moment.windowDropped", Fmt(windowDrop.ElapsedSeconds, "0.#"))));

        // A deviation from the typical block takes precedence over a generic "value X is low" —
        // the typical value is more reliable than thresholds meant for every game.
        var byKey = metrics.ToDictionary(m => m.Key);

        // The extra hint after an FPS drop is added only for plan kind "standard", compared
        // case-insensitively.
        if (byKey.TryGetValue("app.app.fps", out var fps) && fps.Notable)
        {
            insights.Add(new(FindingSeverity.Warning, L.F("moment.fpsDrop",
                Fmt(fps.Value!.Value, "0"), Fmt(fps.Typical!.Value, "0"))));
            if (string.Equals(planKind, "standard", StringComparison.OrdinalIgnoreCase))
                insights.Add(new(FindingSeverity.Info, L.T("moment.fpsDrop.ladder")));
        }

        // Beyond being notable, the CPU spike must reach 25 ms in absolute terms; the GPU rule
        // below uses 15 ms.
        if (byKey.TryGetValue("app.cost.max.cpu", out var appCpu) && appCpu.Notable && appCpu.Value >= 25)
            insights.Add(new(FindingSeverity.Warning, L.F("moment.appCpuSpike",
                Fmt(appCpu.Value!.Value, "0.#"), Fmt(appCpu.Typical!.Value, "0.#"))));

        if (byKey.TryGetValue("app.cost.max.gpu", out var appGpu) && appGpu.Notable && appGpu.Value >= 15)
            insights.Add(new(FindingSeverity.Warning, L.F("moment.appGpuSpike",
                Fmt(appGpu.Value!.Value, "0.#"), Fmt(appGpu.Typical!.Value, "0.#"))));

        // Counts come from the current block's stats; a missing count is treated as 0.
        var late = (int)(Get(cur, "warp.warp.late") ?? 0);
        var drop = (int)(Get(cur, "warp.warp.drop") ?? 0);
        if (late > 0 || drop > 0)
        {
            var message = L.F("moment.warpLate", late, drop);
            // The worst late frame is the one whose larger of CPU and GPU time is highest, with
            // missing times counted as 0.
            var worst = lateFrames.OrderByDescending(f => Math.Max(f.Cpu ?? 0, f.Gpu ?? 0)).FirstOrDefault();
            var slots = lateFrames
                .Where(f => f.Done > 0 && f.Slot is > 0).Select(f => f.Slot!.Value).OrderBy(v => v).ToList();

            // Slot wording is used only when at least half the late frames carry a positive slot
            // with Done > 0 (for example 2 of 3, since 4 >= 3); otherwise CPU ≥ 4 ms is tried,
            // then GPU ≥ 4 ms, then a generic light note.
            if (slots.Count > 0 && slots.Count * 2 >= lateFrames.Count)
            {
                // Upper median slot. The period is milliseconds per refresh at the block's vsync,
                // or 90 Hz when vsync is missing or not positive: slot 2 at 90 Hz gives 2 × 11.1 ≈
                // 22 ms.
                var slot = slots[slots.Count / 2];
                var period = 1000.0 / (b.Vsync is { } hz and > 0 ? hz : 90.0);
                message += L.F("moment.warpLate.present", slot, Fmt(slot * period, "0"));
            }
            else if (worst is not null && worst.Cpu >= 4)
                message += L.F("moment.warpLate.cpu", worst.Frame, Fmt(worst.Cpu!.Value, "0.#"));
            else if (worst is not null && worst.Gpu >= 4)
                message += L.F("moment.warpLate.gpu", worst.Frame, Fmt(worst.Gpu!.Value, "0.#"));
            else if (lateFrames.Count > 0)
                message += L.T("moment.warpLate.light");

            insights.Add(new(FindingSeverity.Warning, message));
        }

        // The longest stall is reported; the slam.max fallback with its 20 ms floor applies only
        // when the block has no stalls.
        var stall = slamStalls.OrderByDescending(s => s.TotalMs).FirstOrDefault();
        if (stall is not null)
            insights.Add(new(FindingSeverity.Warning, L.F("moment.slamStall", Fmt(stall.TotalMs, "0"), stall.Thread)));
        else if (byKey.TryGetValue("slam.max", out var slamMax) && slamMax.Value >= 20)
            insights.Add(new(FindingSeverity.Warning, L.F("moment.slamSlow", Fmt(slamMax.Value!.Value, "0"))));

        if (byKey.TryGetValue("m2p", out var m2p) && m2p.Notable)
            insights.Add(new(FindingSeverity.Warning, L.F("moment.m2pHigh",
                Fmt(m2p.Value!.Value, "0.#"), Fmt(m2p.Typical!.Value, "0.#"))));

        // times[0] is the first block's time.
        if (t - times[0] < StartupSeconds)
            insights.Add(new(FindingSeverity.Info, L.T("moment.startup")));

        if (b.GarbledLines > 0)
            insights.Add(new(FindingSeverity.Info, L.F("moment.garbled", b.GarbledLines)));

        // A healthy block must not look empty — people would ask whether the window is broken.
        if (!insights.Any(i => i.Severity != FindingSeverity.Info))
            insights.Add(new(FindingSeverity.Info, L.T("moment.normal")));

        // Clock prefers the block's own time of day, formatted culture-independently, and falls
        // back to the arrival time in local time.
        return new MomentReport
        {
            Seconds = t,
            Clock = b.TimeOfDay?.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture)
                    ?? b.ArrivedUtc.ToLocalTime().ToString("HH:mm:ss"),
            BlockIndex = b.Index,
            HasBlock = true,
            Insights = Sorted(insights),
            Metrics = metrics,
            LateFrames = lateFrames,
            SlamStalls = slamStalls,
            Events = events,
            RawLines = b.IncidentLines.Concat(b.RawLines).ToList(),
            Fields = BlockFields.Parse(b.RawLines),
            PreviousSeconds = Neighbor(times, t, -1),
            NextSeconds = Neighbor(times, t, +1)
        };
    }

    /// <summary>
    /// Events inside ±3 s become insights. Problem events are Critical and others Info; offsets
    /// under 0.5 s in magnitude read as "now", and earlier events show a positive number of seconds
    /// "before".
    /// </summary>
    private static void AddEventInsights(List<MomentEvent> events, List<MomentInsight> insights)
    {
        foreach (var e in events.Where(e => Math.Abs(e.Offset) <= InsightEventWindow))
        {
            var when = Math.Abs(e.Offset) < 0.5 ? L.T("moment.when.now")
                : e.Offset < 0 ? L.F("moment.when.before", Fmt(-e.Offset, "0.#"))
                : L.F("moment.when.after", Fmt(e.Offset, "0.#"));
            insights.Add(new(e.IsProblem ? FindingSeverity.Critical : FindingSeverity.Info,
                L.F("moment.event", e.Message, when)));
        }
    }

    /// <summary>
    /// Orders by severity, and the original index keeps insertion order among insights of equal
    /// severity.
    /// </summary>
    private static IReadOnlyList<MomentInsight> Sorted(List<MomentInsight> list)
        => list.Select((x, i) => (x, i)).OrderBy(p => p.x.Severity).ThenBy(p => p.i).Select(p => p.x).ToList();

    /// Median of up to 10 preceding blocks (for app metrics only those with App FPS > 0); with fewer than 3 values, the median of the following ones.
    private static double? Typical(IReadOnlyList<RenderLogBlock> blocks, List<Dictionary<string, double>> stats, int idx, MetricDef def)
    {
        // Walks backwards from the block just before idx. The filter runs before Take, so up to 10
        // qualifying blocks are taken; blocks without a value for the key are dropped afterwards,
        // so fewer values can result.
        var values = Enumerable.Range(0, idx).Reverse()
            .Where(i => !def.AppMetric || blocks[i].AppFps is > 0)
            .Take(TypicalWindow)
            .Select(i => Get(stats[i], def.Key))
            .Where(v => v.HasValue).Select(v => v!.Value).ToList();

        // The following blocks replace the preceding values rather than adding to them, so the
        // result can have fewer values than before, or none.
        if (values.Count < 3)
        {
            values = Enumerable.Range(idx + 1, Math.Max(0, blocks.Count - idx - 1))
                .Where(i => !def.AppMetric || blocks[i].AppFps is > 0)
                .Take(TypicalWindow)
                .Select(i => Get(stats[i], def.Key))
                .Where(v => v.HasValue).Select(v => v!.Value).ToList();
        }

        if (values.Count == 0) return null;
        values.Sort();
        // Upper median: for 20, 30, 40, 50 the index is 2, giving 40.
        return values[values.Count / 2];
    }

    /// <summary>
    /// Both an absolute and a relative margin must hold. Max CPU with typical 12 and MinDelta 10: a
    /// value of 22 deviates (22 − 12 = 10, 22 ≥ 18). FPS with typical 72: a value of 60 deviates
    /// (delta 12, 60 ≤ 61.2), but 65 does not (65 &gt; 61.2).
    /// </summary>
    private static bool Deviates(double value, double typical, MetricDef def)
        => def.Worse == Worse.Higher
            ? value - typical >= def.MinDelta && value >= typical * 1.5
            : typical - value >= def.MinDelta && value <= typical * 0.85;

    /// <summary>
    /// Two keys are synthetic: "m2p" prefers the mid average, then the mean of top and bottom, then
    /// whichever of those exists; "slam.max" is the largest of all SLAM max-cost fields.
    /// </summary>
    private static double? Get(Dictionary<string, double> stats, string key) => key switch
    {
        "m2p" => stats.TryGetValue("warp.m2p.avg.mid", out var avg) ? avg
            : stats.TryGetValue("warp.m2p.avg.top", out var top) && stats.TryGetValue("warp.m2p.avg.bot", out var bot) ? (top + bot) / 2
            : stats.TryGetValue("warp.m2p.avg.top", out var solo) ? solo
            : stats.TryGetValue("warp.m2p.avg.bot", out var other) ? other
            : null,
        "slam.max" => SlamWorst(stats),
        _ => stats.TryGetValue(key, out var v) ? v : null
    };

    /// <summary>
    /// Returns null when the block has no SLAM max-cost fields.
    /// </summary>
    private static double? SlamWorst(Dictionary<string, double> stats)
    {
        var worst = stats.Where(kv => kv.Key.StartsWith("slam.slam.cost.max.", StringComparison.Ordinal))
            .Select(kv => kv.Value).ToList();
        return worst.Count == 0 ? null : worst.Max();
    }

    /// All numeric values of a block as "section.field.sub" -> value.
    public static Dictionary<string, double> Stats(RenderLogBlock block)
    {
        // Ordinal keys; a later line with the same key overwrites an earlier value.
        var stats = new Dictionary<string, double>(StringComparer.Ordinal);
        var section = "";

        foreach (var line in block.RawLines)
        {
            // "=====" lines are skipped; "-----" lines set the section name for the lines that
            // follow.
            if (line.StartsWith("=====", StringComparison.Ordinal)) continue;
            if (line.StartsWith("-----", StringComparison.Ordinal))
            {
                section = line.Trim('-', ' ');
                continue;
            }

            var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var header = new List<string>();
            var i = 0;
            // Header words are the tokens before the first token containing '='.
            for (; i < tokens.Length && !tokens[i].Contains('='); i++) header.Add(tokens[i]);
            // A two-word header starting with the section name keeps only that word, so section
            // "warp" with such a header gives prefix "warp.warp".
            if (header.Count == 2 && header[0] == section) header.RemoveAt(1);

            // Without a section, the first header word becomes the section, with "m2p" mapped to
            // "warp"; with neither a section nor a header, the prefix is ".".
            var prefix = (section.Length > 0 ? section : (header.FirstOrDefault() == "m2p" ? "warp" : header.FirstOrDefault() ?? ""))
                + "." + string.Join(".", header);

            for (; i < tokens.Length; i++)
            {
                var eq = tokens[i].IndexOf('=');
                // Tokens without '=' or starting with '=' are ignored.
                if (eq <= 0) continue;
                var name = tokens[i][..eq];
                // Only the part before the first '/' is parsed, so "fps=72/90" stores 72 under the
                // key ending in ".fps".
                var raw = tokens[i][(eq + 1)..].Split('/')[0];
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    stats[prefix + "." + name] = value;
            }
        }
        return stats;
    }

    /// <summary>
    /// Returns -1 for an empty list; on ties the earlier index wins, because the comparison is
    /// strict.
    /// </summary>
    private static int Nearest(List<double> times, double t)
    {
        var best = -1;
        var bestDelta = double.MaxValue;
        for (var i = 0; i < times.Count; i++)
        {
            var delta = Math.Abs(times[i] - t);
            if (delta < bestDelta) { bestDelta = delta; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Returns the closest block time strictly before (direction &lt; 0) or after t, or null if
    /// there is none; the list does not need to be sorted.
    /// </summary>
    private static double? Neighbor(List<double> times, double t, int direction)
    {
        double? best = null;
        foreach (var x in times)
        {
            // The 0.01 s tolerance keeps the block at t itself from being its own neighbour.
            if (direction < 0 ? x >= t - 0.01 : x <= t + 0.01) continue;
            if (best is not null && (direction >= 0 ? x >= best : x <= best)) continue;
            best = x;
        }
        return best;
    }

    /// <summary>
    /// Invariant culture keeps a '.' decimal separator regardless of the user's locale.
    /// </summary>
    private static string Fmt(double v, string format)
        => v.ToString(format, CultureInfo.InvariantCulture);

    private enum Worse { Higher, Lower }

    /// <summary>
    /// MinDelta is the absolute margin in the metric's unit; AppMetric restricts the typical
    /// baseline to blocks whose App FPS is greater than 0.
    /// </summary>
    private sealed record MetricDef(string Key, string LabelKey, string Unit, Worse Worse, double MinDelta, bool AppMetric);

    /// <summary>
    /// Keys must stay distinct, because Inspect builds a dictionary from the metrics by key.
    /// </summary>
    private static readonly MetricDef[] s_metrics =
    [
        new("app.app.fps", "moment.metric.appFps", "fps", Worse.Lower, 3, true),
        new("app.app.late", "moment.metric.appLate", "frames", Worse.Higher, 2, true),
        new("app.cost.avg.cpu", "moment.metric.appCpuAvg", "ms", Worse.Higher, 3, true),
        new("app.cost.max.cpu", "moment.metric.appCpuMax", "ms", Worse.Higher, 10, true),
        new("app.cost.max.gpu", "moment.metric.appGpuMax", "ms", Worse.Higher, 5, true),
        new("warp.warp.ontime", "moment.metric.warpOnTime", "frames", Worse.Lower, 3, false),
        new("warp.warp.late", "moment.metric.warpLate", "frames", Worse.Higher, 1, false),
        new("warp.warp.drop", "moment.metric.warpDrop", "frames", Worse.Higher, 1, false),
        new("warp.cost.max.total", "moment.metric.warpCostMax", "ms", Worse.Higher, 3, false),
        new("m2p", "moment.metric.m2p", "ms", Worse.Higher, 5, false),
        new("slam.max", "moment.metric.slamMax", "ms", Worse.Higher, 10, false)
    ];
}
