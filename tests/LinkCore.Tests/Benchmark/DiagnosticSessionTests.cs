/*
 * Tests DiagnosticSession running the benchmark program that SessionFixture sets up. The standard
 * plan runs through its phases to a report in the reports folder. A custom command the benchmark
 * rejects becomes a note while the run continues, and a missing benchmark fails the session at
 * launch. The shared collection keeps xUnit from running these tests in parallel with others in
 * it.
 */
using Link.Core.Benchmark;
using Link.Core.Bundle;
using Link.Core.Runtime;
using Xunit;

namespace LinkCore.Tests.Benchmark;

/// <summary>DiagnosticSession driving the benchmark stand-in over BenchmarkClient's line protocol.</summary>
[Collection("marker switches")] // a session holds the render-log and pose-dump switches
public sealed class DiagnosticSessionTests
{
    [Fact]
    public async Task StandardPlanRunsTheBenchmarkToItsReport()
    {
        var (host, settings, reports) = SessionFixture.Make();
        var phases = new List<SessionPhase>();
        var session = new DiagnosticSession(host, settings, SessionFixture.Runtime, TestPlan.Standard());
        session.ProgressChanged += p => phases.Add(p.Phase);
        // The 60 s token bounds the whole run, so a hung benchmark fails the test rather than
        // blocking it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        var record = await session.RunAsync(cts.Token);

        Assert.True(record.Outcome == SessionOutcome.Completed, record.FailureMessage);
        Assert.Equal(Path.GetDirectoryName(record.ReportPath), reports);
        Assert.True(File.Exists(record.ReportPath));
        Assert.True(record.LastStatus is { IsAuto: false, Done: 3 });
        Assert.Contains(record.Events, e => e.Code == "app.launched" && !e.IsProblem);
        Assert.Contains(record.Events, e => e.Code == "benchmark.quit");
        Assert.DoesNotContain(record.Events, e => e.IsProblem);
        // Distinct keeps the first appearance of each phase, so this checks the order in which
        // phases were first reached, whatever repeats.
        Assert.Equal([SessionPhase.Launching, SessionPhase.WaitingForBenchmark, SessionPhase.Running, SessionPhase.Quitting, SessionPhase.Completed], phases.Distinct());

        // Its report, bundled, gives the knee and baseline analysis what they read.
        var analysis = new BundleBuilder(host, settings).Build(record, new RuntimeSnapshot(null, null, []), null, session.LogTail, "").Analysis!;
        Assert.Equal((50, 50, 50, 75), (analysis.Counters["knee.cpu"], analysis.Counters["knee.gpu"], analysis.Counters["knee.mixed"], analysis.Counters["baselineAppFps"]));
        Assert.Contains(analysis.Findings, f => f.Code == "bench.knees");
    }

    [Fact]
    public async Task ACustomCommandTheBenchmarkRejectsIsLoggedAndTheRunGoesOn()
    {
        var (host, settings, _) = SessionFixture.Make();
        var plan = TestPlan.Custom();
        // The rejected command sits between two others, so the run still has commands to carry out
        // after the rejection.
        plan.CustomCommands = ["mixed 20", "bogus 1", "stop"];
        var record = await new DiagnosticSession(host, settings, SessionFixture.Runtime, plan).RunAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);

        Assert.True(record.Outcome == SessionOutcome.Completed, record.FailureMessage);
        // The rejection appears as a timeline note quoting the command and the benchmark's ERR
        // reply, and the outcome stays Completed.
        Assert.Contains(record.Timeline, t => t.Kind == "note" && t.Text.Contains("\"bogus 1\" rejected: ERR"));
    }

    [Fact]
    public async Task WithoutTheBenchmarkTheSessionFailsAtLaunch()
    {
        var (host, settings, _) = SessionFixture.Make();
        // Setting the override to null leaves no benchmark to start. The session is then expected
        // to fail at the launch step with a session.failed problem event.
        OfficialApps.SetOverride(settings, OfficialApps.Benchmark.Id, null);
        var record = await new DiagnosticSession(host, settings, SessionFixture.Runtime, TestPlan.Standard()).RunAsync(CancellationToken.None);

        Assert.Equal((SessionOutcome.Failed, "launch"), (record.Outcome, record.FailedStep));
        Assert.Contains(record.Events, e => e.Code == "session.failed" && e.IsProblem);
    }
}
