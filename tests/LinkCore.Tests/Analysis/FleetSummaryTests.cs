/*
 * Checks FleetSummary on three records for two device models. Devices groups by model, giving the
 * worst verdict and the issue codes in the asserted order. Issues puts warp.late, found on both
 * devices, first. ToCsv gives a header plus one row per record.
 */
using Link.Core.Analysis;
using Xunit;

namespace LinkCore.Tests.Analysis;

public sealed class FleetSummaryTests
{
    /// <summary>
    /// Each timestamp is a fixed UTC noon plus one hour per character of dir, so "a", "bb" and
    /// "ccc" get distinct times. Every record shares a headline containing a comma and a drops
    /// value of 2.
    /// </summary>
    static FleetRecord Record(string dir, string model, string gpu, AnalysisVerdict verdict, params Finding[] findings)
        => new(dir, new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddHours(dir.Length), false,
            new SessionAnalysis(SessionAnalyzer.Version, verdict, "headline, with a comma", findings, new Dictionary<string, double> { ["drops"] = 2 },
                new SessionSubject(model, null, "Intel(R) Core(TM) i7 CPU", gpu, "Windows", null, null, "standard")));

    [Fact]
    public void SummarisesAFleetByDeviceAsATableAndAsCsv()
    {
        var records = new[]
        {
            Record("a", "Laptop X", "NVIDIA RTX", AnalysisVerdict.Healthy),
            Record("bb", "Laptop X", "NVIDIA RTX", AnalysisVerdict.Failed, new Finding("warp.late", FindingSeverity.Warning, "late"), new Finding("service.exited", FindingSeverity.Critical, "exited")),
            Record("ccc", "Desk Y", "Intel Arc", AnalysisVerdict.Issues, new Finding("warp.late", FindingSeverity.Warning, "late")),
        };

        var devices = FleetSummary.Devices(records);
        var laptop = devices.Single(d => d.Model == "Laptop X");
        Assert.Equal(2, devices.Count);
        Assert.Equal((2, AnalysisVerdict.Failed), (laptop.Records.Count, laptop.Verdict));
        Assert.Equal(["service.exited", "warp.late"], laptop.IssueCodes);
        Assert.Equal("warp.late", FleetSummary.Issues(devices)[0].Code);

        // Splitting on \n and trimming \r makes the check hold for either line ending. csv[2] is
        // the bb row: its codes join with ';' in input order, and its headline is quoted for its
        // comma.
        var csv = FleetSummary.ToCsv(records).TrimEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        Assert.Equal(4, csv.Count);
        Assert.EndsWith(",folder,drops", csv[0]);
        Assert.Contains(",failed,warp.late;service.exited,,\"headline, with a comma\",bb,2", csv[2]);
    }
}
