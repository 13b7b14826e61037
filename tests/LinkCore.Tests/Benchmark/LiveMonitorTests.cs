/*
 * Tests LiveMonitor tailing the runtime service log. Render-log blocks are counted, app names are
 * taken from state-log lines, and perf flags found in the blocks are added to the record. Save
 * then writes a completed monitor bundle holding a summary, events and the render log.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Link.Core.Benchmark;
using Link.Core.Runtime;
using Xunit;

namespace LinkCore.Tests.Benchmark;

[Collection("marker switches")] // the monitor holds the render-log switch
public sealed class LiveMonitorTests
{
    [Fact]
    public void MonitorsTheRenderLogAndSavesItsBundle()
    {
        var (host, settings, _) = SessionFixture.Make();
        // This line is written before Start, and the count of 1 later expects it to be left out.
        SessionFixture.ServiceLog("before the monitor started [RENDER_LOG] ===== BEGIN #0 11:59:59 =====");
        var monitor = new LiveMonitor(host, settings, SessionFixture.Runtime);
        monitor.Start();
        SessionFixture.ServiceLog(
            "[STATE_LOG] app connected: 'Cube Demo' pid 4321 (client 7)",
            "[RENDER_LOG] ===== BEGIN #1 12:00:01 =====", "[RENDER_LOG] app fps=30 late=1 ontime=50", "[RENDER_LOG] ===== END #1 =====");
        // Tick takes in the newly appended lines before Snapshot is read.
        monitor.Tick();

        var live = monitor.Snapshot();
        Assert.Equal(1, live.Blocks);
        Assert.Equal(["Cube Demo"], live.Apps);

        // The block's fps of 30, checked with default PerfThresholds and 60, is expected to yield
        // an fps flag marked as a problem in events.jsonl.
        monitor.AddFlags(PerfFlags.Find(live.BlocksSoFar, monitor.Record.StartedUtc, new PerfThresholds(), 60));
        var bundle = monitor.Save(new RuntimeSnapshot(null, null, []));

        Assert.Equal(SessionOutcome.Completed, monitor.Record.Outcome);
        Assert.Equal("Cube Demo", monitor.Record.AppName);
        using var zip = ZipFile.OpenRead(bundle.ZipPath);
        var summary = JsonNode.Parse(File.ReadAllText(Path.Combine(bundle.Directory, "summary.json")))!;
        Assert.Equal(("completed", "monitor"), ((string?)summary["outcome"], (string?)summary["plan"]!["kind"]));
        var flag = File.ReadAllLines(Path.Combine(bundle.Directory, "events.jsonl")).Select(l => JsonNode.Parse(l)!).Single(e => (string?)e["code"] == "perf.flag");
        Assert.Equal(("fps", true), ((string?)flag["data"]!["metric"], (bool?)flag["problem"]));
        Assert.Contains(zip.Entries, e => e.FullName.EndsWith("renderlog.txt"));
    }
}
