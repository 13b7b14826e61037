/*
 * Groups one device's analysed sessions and derives its headline figures. FleetRecord pairs a
 * session analysis with its directory, start time and import flag, and supplies an all-null
 * subject when the analysis has none. FleetDevice orders its records newest first, then derives
 * from them its descriptive fields, its highest-ranked verdict and its finding codes. Average and
 * Sum read one named counter across all records.
 */
namespace Link.Core.Analysis;

public sealed record FleetRecord(string Directory, DateTime? StartedUtc, bool Imported,
                                 SessionAnalysis Analysis)
{
    private static readonly SessionSubject s_empty = new(null, null, null, null, null, null, null, null);

    public SessionSubject Subject => Analysis.Subject ?? s_empty;
}

/// <summary>One physical device's sessions, newest first, with the headline figures taken
/// from them.</summary>
public sealed class FleetDevice
{
    internal FleetDevice(string key, IReadOnlyList<FleetRecord> records)
    {
        Key = key;
        // Sessions with no start time sort as DateTime.MinValue, so they come after every dated
        // session.
        Records = records.OrderByDescending(r => r.StartedUtc ?? DateTime.MinValue).ToList();
        // Records are already newest first, so each descriptive field comes from the newest
        // session that reported a non-blank value.
        Model = Records.Select(r => r.Subject.DeviceModel)
                       .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        Family = Records.Select(r => r.Subject.DeviceFamily)
                        .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        Cpu = Records.Select(r => r.Subject.Cpu)
                     .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        Gpu = Records.Select(r => r.Subject.Gpu)
                     .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
        GpuVendor = FleetSummary.Vendor(Gpu);
        // First throws when records is empty, so a device needs at least one record.
        Verdict = Records.Select(r => r.Analysis.Verdict).OrderByDescending(FleetSummary.Rank).First();
        // Info findings are dropped; each code keeps its lowest severity value across sessions,
        // and ties are broken by the analyzer's priority for that code.
        IssueCodes = Records.SelectMany(r => r.Analysis.Findings)
                            .Where(f => f.Severity != FindingSeverity.Info)
                            .GroupBy(f => f.Code)
                            .Select(g => (Code: g.Key, Severity: g.Min(f => f.Severity)))
                            .OrderBy(x => x.Severity).ThenBy(x => SessionAnalyzer.PriorityOf(x.Code))
                            .Select(x => x.Code).ToList();
    }

    public string Key { get; }
    public IReadOnlyList<FleetRecord> Records { get; }

    public string? Model { get; }
    public string? Family { get; }
    public string? Cpu { get; }
    public string? Gpu { get; }
    public string? GpuVendor { get; }
    public AnalysisVerdict Verdict { get; }
    /// <summary>Finding codes seen on this device, gravest first.</summary>
    public IReadOnlyList<string> IssueCodes { get; }

    /// <summary>Mean over sessions that measured the counter; null when none did.</summary>
    public double? Average(string counter)
    {
        // Sessions missing the counter are skipped rather than counted as zero: values 2 and 4
        // from three sessions average 3, not 2.
        var values = Records.Select(r => r.Analysis.Counters.TryGetValue(counter, out double v) ? v : (double?)null)
                            .Where(v => v.HasValue).Select(v => v!.Value).ToList();
        return values.Count > 0 ? values.Average() : null;
    }

    /// <summary>
    /// Here a missing counter adds 0, so the result is 0 rather than null when no session measured
    /// it.
    /// </summary>
    public double Sum(string counter) =>
        Records.Sum(r => r.Analysis.Counters.TryGetValue(counter, out double v) ? v : 0);
}

/// <summary>A recurring incident: one finding code with every device that showed it.</summary>
public sealed record FleetIssue(string Code, FindingSeverity Severity,
                                IReadOnlyList<FleetDevice> Devices, int RecordCount);
