/*
 * Tests SessionAnalyzer on bundles built from a recorded session. It covers analysing a loaded
 * SessionReport, writing the analysis into the bundle directory and reading it back, ordering
 * findings by severity, and mapping the stored outcome to a verdict. Recorded borrows
 * BundleBuilderTests.Session for the events and log tail. It can mark the run step as failed with
 * a message, and it returns the bundle directory that SessionReport.Load reads.
 */
using Link.Core;
using Link.Core.Analysis;
using Link.Core.Benchmark;
using Link.Core.Bundle;
using Link.Core.Reports;
using Link.Core.Runtime;
using LinkCore.Tests.Bundle;
using Xunit;

namespace LinkCore.Tests.Analysis;

public sealed class SessionAnalyzerTests
{
    static string Recorded(SessionOutcome outcome, string? failure = null)
    {
        // A six-character Guid prefix keeps each call's session id distinct across tests.
        var (host, record, tail) = BundleBuilderTests.Session("analysis-" + Guid.NewGuid().ToString("N")[..6], outcome);
        record.FailedStep = failure is null ? null : "run";
        record.FailureMessage = failure;
        return new BundleBuilder(host, new LinkSettings()).Build(record, new RuntimeSnapshot(null, null, []), null, tail, "", new UserFeedback(true, null, null)).Directory;
    }

    [Fact]
    public void AnalysesARecordedSessionAndSavesTheAnalysis()
    {
        var dir = Recorded(SessionOutcome.Failed, "benchmark stopped answering");

        var analysis = SessionAnalyzer.Analyze(SessionReport.Load(dir, imported: false));
        analysis.Write(dir);
        // TryRead is given the analyzer's own Version, and a non-null result is expected because
        // this same analyzer just wrote the file.
        var saved = SessionAnalysis.TryRead(dir, SessionAnalyzer.Version);

        Assert.Equal(AnalysisVerdict.Failed, analysis.Verdict);
        Assert.Contains(analysis.Findings, f => f.Code == "session.failed" && f.Severity == FindingSeverity.Critical);
        Assert.NotNull(saved);
        Assert.Equal((analysis.Verdict, analysis.Headline), (saved!.Verdict, saved.Headline));
        Assert.Equal(analysis.Findings.Select(f => (f.Code, f.Severity)), saved.Findings.Select(f => (f.Code, f.Severity)));
        Assert.Equal(analysis.Subject, saved.Subject);
        // AnalyzeDirectory must reach the same verdict when starting straight from the directory.
        Assert.Equal(AnalysisVerdict.Failed, SessionAnalyzer.AnalyzeDirectory(dir, imported: false).Verdict);
    }

    [Fact]
    public void FindingsComeGravestFirst()
    {
        var analysis = SessionAnalyzer.Analyze(SessionReport.Load(Recorded(SessionOutcome.Failed, "benchmark stopped answering"), imported: false));

        var severities = analysis.Findings.Select(f => f.Severity).ToList();
        // Sorting by enum value must leave the list unchanged, which means a lower FindingSeverity
        // value ranks as graver. Critical coming first means it has the lowest value.
        Assert.Equal(severities.OrderBy(s => s), severities);
        Assert.Equal(FindingSeverity.Critical, severities[0]);
        Assert.Contains(analysis.Findings, f => f.Severity == FindingSeverity.Warning);
    }

    /// <summary>The analyzer compares the outcome that summary.json stores, the enum's lower-case name.</summary>
    [Theory]
    [InlineData(SessionOutcome.Failed, AnalysisVerdict.Failed)]
    [InlineData(SessionOutcome.Aborted, AnalysisVerdict.Issues)]
    public void TheStoredOutcomeDecidesTheVerdict(SessionOutcome outcome, AnalysisVerdict verdict)
    {
        // With no failure message, FailedStep stays null, so the verdict rests on the outcome
        // alone: Failed gives Failed and Aborted gives Issues. Either way a session.<outcome>
        // finding is expected.
        var analysis = SessionAnalyzer.Analyze(SessionReport.Load(Recorded(outcome), imported: false));
        Assert.Equal(verdict, analysis.Verdict);
        Assert.Contains(analysis.Findings, f => f.Code == "session." + outcome.ToString().ToLowerInvariant());
    }
}
