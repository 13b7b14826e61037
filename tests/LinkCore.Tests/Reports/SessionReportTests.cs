/*
 * The constructor builds one session folder under a temporary root from summary, device,
 * benchmark, events, render log and note files. The tests then check the list entry from
 * SessionReport.TryReadEntry and the full SessionReport.Load result. They also check the defaults
 * for a folder without a summary and BenchmarkReportFile.TryLoad on good and bad files.
 */
using Link.Core.Benchmark;
using Link.Core.Reports;
using Xunit;

namespace LinkCore.Tests.Reports;

public sealed class SessionReportTests : IDisposable
{
    /// <summary>
    /// The date-time form of the folder name is what a summary-less folder's start time is read
    /// from.
    /// </summary>
    const string Id = "20260101-120000";
    readonly string root = Directory.CreateTempSubdirectory("sessions").FullName;
    readonly string dir;
    public void Dispose() => Directory.Delete(root, true);

    public SessionReportTests()
    {
        // Creates root/Id/report and keeps root/Id as the session folder.
        dir = Directory.CreateDirectory(Path.Combine(root, Id, "report")).Parent!.FullName;
        // An empty zip beside the folder, named after the session id. The list entry reports its
        // path.
        File.WriteAllText(Path.Combine(root, $"dorvivia-link-{Id}.zip"), "");
        Write("summary.json", """
            { "startedUtc": "2026-01-01T12:00:00Z", "endedUtc": "2026-01-01T12:05:00Z", "outcome": "passed",
              "plan": { "kind": "stability", "durationMinutes": 5, "restartAppOnCrash": true },
              "glasses": { "model": "DORVIVIA Luma", "firmware": "1.2" }, "headline": { "appFpsAvg": 59.5 },
              "events": { "problems": 1 }, "renderlog": { "blocks": 2 }, "runtime": { "version": "5.3.7" },
              "checks": [ { "id": "gpu", "status": "pass", "summary": "ok" } ], "feedback": { "latency": true, "frameDrops": "notWorn" } }
            """);
        Write("device.json", """
            { "model": "Laptop X", "os": "Linux", "power": { "HasBattery": true, "OnAcPower": false },
              "displays": [ { "name": "Luma", "Width": 1920, "Height": 1200, "hz": 60, "adapter": "GPU A" } ],
              "gpus": [ { "Name": "GPU A", "driver": "1", "vramBytes": 1024 } ] }
            """);
        // The rungs are out of order, load 2 appears twice and one rung has no load. Load returns
        // only (1, 60) and (2, 48): sorted by load, the later duplicate kept and the loadless rung
        // dropped.
        Write("report/bench.json", """
            { "schemaVersion": 2.7, "device": { "model": "M", "gpu": "Bench GPU" },
              "workloads": [ { "id": "cpu", "kneeLoad": 2, "rungs": [ { "load": 2, "appFps": 50 }, { "load": 1, "appFps": 60 }, { "load": 2, "appFps": 48 }, { "appFps": 1 } ] } ] }
            """);
        // A benchmark file with no workloads. Benchmarks ends up holding only bench.json.
        Write("report/empty.json", """{ "workloads": [] }""");
        // The events are out of time order and one has no time. Load returns "started" then
        // "glasses lost", so events are sorted and the untimed one dropped.
        Write("events.jsonl", """
            { "t": 1767268900000, "kind": "glasses", "text": "glasses lost", "problem": true, "code": "glasses.lost" }
            { "t": 1767268800000, "kind": "info", "text": "started" }
            { "kind": "info", "text": "no time" }
            """);
        const long t = 1767268800000;
        // Two blocks one second apart with app fps 58 and 60. They give the recomputed 2 seconds
        // and 59 fps average checked in Kpis.
        Write("renderlog.txt", string.Join("\n", Enumerable.Range(0, 2).SelectMany(i => new[]
        {
            $"{t + i * 1000} ===== BEGIN #{i} 12:00:0{i} =====", $"{t + i * 1000} app fps={58 + i * 2} late=1 ontime=50",
            $"{t + i * 1000} warp landscape vblank=60 draw=100 ontime=90 late=5 drop=3", $"{t + i * 1000} ===== END #{i} =====",
        })));
        // The surrounding spaces are trimmed, so Note reads "hello".
        Write("note.txt", "  hello  ");
    }

    void Write(string name, string text) => File.WriteAllText(Path.Combine(dir, name), text);

    [Fact]
    public void ListsTheSessionsThatHaveASummary()
    {
        Directory.CreateDirectory(Path.Combine(root, "no-summary"));
        var entry = Assert.Single(Directory.GetDirectories(root).Select(d => SessionReport.TryReadEntry(d, imported: false)).OfType<SessionListEntry>());
        // These fields are read straight from summary.json: headline fps 59.5, events.problems 1
        // and renderlog.blocks 2 as seconds.
        Assert.Equal((Id, "passed", "DORVIVIA Luma", 59.5, 1, 2), (entry.Id, entry.Outcome, entry.GlassesModel, entry.AppFpsAvg, entry.Problems, entry.RenderLogSeconds));
        Assert.Equal(TestPlan.NameOf(TestPlanKind.Stability), entry.PlanName);
        Assert.Equal(new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc), entry.StartedUtc);
        Assert.Equal(Path.Combine(root, $"dorvivia-link-{Id}.zip"), entry.ZipPath);
    }

    [Fact]
    public void ReadsAWholeSession()
    {
        var r = SessionReport.Load(dir, imported: true);
        Assert.Equal((Id, "passed", "stability", 5, true, TimeSpan.FromMinutes(5)), (r.Id, r.Outcome, r.PlanKind, r.PlanDurationMinutes, r.PlanRestartApp, r.Duration));
        // frameDrops "notWorn" reads as null beside latency true.
        Assert.Equal(new Link.Core.Bundle.UserFeedback(true, null, null), r.Feedback);
        // Gpu comes from the benchmark file's device, not from device.json.
        Assert.Equal(("1.2", "5.3.7", "Laptop X", "Bench GPU", "hello"), (r.GlassesFirmware, r.RuntimeVersion, r.DeviceModel, r.Gpu, r.Note));
        Assert.Equal(["started", "glasses lost"], r.Events.Select(e => e.Message));
        Assert.Equal(2, r.Blocks.Count);
        // Kpis come from the render log and events, so fps averages 59 here against the summary's
        // 59.5.
        Assert.Equal((2, 59.0, 1), (r.Kpis!.RenderLogSeconds, r.Kpis.AppFpsAvg, r.Kpis.ProblemEvents));
        var bench = Assert.Single(r.Benchmarks);
        Assert.Equal([(1, 60.0), (2, 48.0)], Assert.Single(bench.Workloads).Rungs.Select(g => (g.Load, g.AppFps)));
        Assert.True(Assert.Single(r.Displays).IsGlasses);
        // A pass status shows as a check mark and two spaces before the check's summary.
        Assert.Equal("✓  ok", Assert.Single(r.CheckFacts).Value);
        Assert.Equal((true, false), (r.HasBattery, r.OnAcPower));
        Assert.Contains(r.Files, f => f.RelativePath == "report/bench.json");
    }

    [Fact]
    public void AFolderWithoutSummaryReadsAsUnknown()
    {
        // Without a summary, Outcome is "unknown", PlanKind is "standard" and Feedback is null.
        // The start time is parsed from the folder name as local time and converted to UTC.
        var r = SessionReport.Load(Directory.CreateDirectory(Path.Combine(root, "20250102-030405")).FullName, imported: false);
        Assert.Equal(("unknown", "standard", (Link.Core.Bundle.UserFeedback?)null), (r.Outcome, r.PlanKind, r.Feedback));
        Assert.Equal(new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Local).ToUniversalTime(), r.StartedUtc);
        Assert.False(r.HasRenderLog);
    }

    [Fact]
    public void ReadsABenchmarkReportFile()
    {
        var b = BenchmarkReportFile.TryLoad(Path.Combine(dir, "report", "bench.json"))!;
        Assert.Equal((2, "M", "Bench GPU"), (b.SchemaVersion, b.DeviceModel, b.Gpu));
        var w = Assert.Single(b.Workloads);
        // DisplayName falls back to the id, and CollapseLoad is -1 when absent. Schema version 2.7
        // reads as 2.
        Assert.Equal(("cpu", "cpu", 2, -1, true), (w.Id, w.DisplayName, w.KneeLoad, w.CollapseLoad, w.HasKnee));
        // A non-JSON file and a nonexistent path both give null rather than throwing.
        Assert.Null(BenchmarkReportFile.TryLoad(Path.Combine(dir, "note.txt")));
        Assert.Null(BenchmarkReportFile.TryLoad(Path.Combine(dir, "missing.json")));
    }
}
