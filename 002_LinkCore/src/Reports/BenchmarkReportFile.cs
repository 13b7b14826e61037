using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Link.Core.Reports;

/// <summary>
/// Structured view over a benchmark harness JSON mirroring
/// <c>docs/BENCHMARK_ARTIFACT_SCHEMA.md</c>. Deliberately tolerant: in adb / anonymous
/// modes some fields may be absent and the run is still reported. Use
/// <see cref="JsonDocument"/> if you need anything not modelled here.
/// </summary>
public sealed record BenchmarkReportFile(
    string Path,
    int? SchemaVersion,
    string? TimestampUtc,
    string? DeviceModel,
    string? Gpu,
    string? GraphicsApi,
    string? XrRuntime,
    double? RefreshHz,
    double? BudgetMs,
    double? BaselineAppFps,
    IReadOnlyList<BenchmarkWorkload> Workloads)
{
    /// <summary>
    /// Returns null when the file is missing, unreadable, malformed or not a JSON object at root;
    /// every field below is optional and absent values come back as null.
    /// </summary>
    public static BenchmarkReportFile? TryLoad(string path)
    {
        using var doc = JsonRead.TryParseFile(path);
        if (doc == null) return null;

        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return null;

        var workloads = new List<BenchmarkWorkload>();
        foreach (JsonElement wl in JsonRead.Arr(root, "workloads"))
        {
            var rungs = new List<BenchmarkRung>();
            foreach (JsonElement rung in JsonRead.Arr(wl, "rungs"))
            {
                double? load = JsonRead.Num(rung, "load");
                double? fps = JsonRead.Num(rung, "appFps");
                // A rung without both load and appFps is dropped rather than reported with
                // defaults, since the ladder is keyed and sorted by load.
                if (load == null || fps == null) continue;

                // Load is truncated toward zero by the cast, so 2.9 and 2.0 both become rung 2 and
                // collide in the grouping below.
                rungs.Add(new BenchmarkRung(
                    (int)load.Value,
                    fps.Value,
                    JsonRead.Num(rung, "frameP50Ms"),
                    JsonRead.Num(rung, "frameP99Ms"),
                    JsonRead.Str(rung, "bottleneck"),
                    JsonRead.Bool(rung, "runtime", "available") ?? false,
                    JsonRead.Num(rung, "runtime", "fps"),
                    JsonRead.Num(rung, "runtime", "m2pTopMs"),
                    JsonRead.Num(rung, "runtime", "m2pBotMs")));
            }

            // De-duplicate straggler rungs replayed by a post-stop final drain
            // (see ../SURVEY.md §7): a load is replayed with the same timestamp and
            // identical metrics, so keying on load and keeping the later record
            // removes them without touching a genuine equal-fps ladder.
            rungs = rungs
                .GroupBy(g => g.Load)
                .Select(g => g.Last())
                .OrderBy(g => g.Load)
                .ToList();

            // An absent id becomes the empty string, and the display name then falls back to that
            // same id.
            string id = JsonRead.Str(wl, "id") ?? "";
            // Knee and collapse loads use -1 when absent, so a consumer can tell "not reached"
            // from load 0.
            workloads.Add(new BenchmarkWorkload(
                Id: id,
                DisplayName: JsonRead.Str(wl, "displayName") ?? id,
                Unit: JsonRead.Str(wl, "unit") ?? "",
                KneeLoad: (int)(JsonRead.Num(wl, "kneeLoad") ?? -1),
                CollapseLoad: (int)(JsonRead.Num(wl, "collapseLoad") ?? -1),
                BottleneckAtKnee: JsonRead.Str(wl, "bottleneckAtKnee"),
                Phase: JsonRead.Str(wl, "phase"),
                Rungs: rungs));
        }

        // SchemaVersion is truncated by the cast, so a value of 2.7 reads as 2.
        return new BenchmarkReportFile(
            Path: path,
            SchemaVersion: (int?) JsonRead.Num(root, "schemaVersion"),
            TimestampUtc: JsonRead.Str(root, "timestampUtc"),
            DeviceModel: JsonRead.Str(root, "device", "model"),
            Gpu: JsonRead.Str(root, "device", "gpu"),
            GraphicsApi: JsonRead.Str(root, "device", "graphicsApi"),
            XrRuntime: JsonRead.Str(root, "xr", "runtime"),
            RefreshHz: JsonRead.Num(root, "xr", "refreshHz"),
            BudgetMs: JsonRead.Num(root, "budgetMs"),
            BaselineAppFps: JsonRead.Num(root, "baseline", "appFps"),
            Workloads: workloads);
    }
}
