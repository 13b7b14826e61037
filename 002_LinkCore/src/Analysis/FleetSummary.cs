/*
 * Groups analyzed session records into devices by a normalized model/CPU/GPU key and orders the
 * devices by GPU vendor, worst verdict and name. Issues works on the device list that Devices
 * returns. It rolls every non-info finding up by code into fleet-wide issues, ordered so that
 * codes hitting the most devices come first. ToCsv flattens the records into one row each, with
 * one extra column for every counter key seen in any record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Link.Core.Logs;

namespace Link.Core.Analysis;

public static class FleetSummary
{
    /// <summary>
    /// Strips (R) and (TM) marks, the whole words CPU and Processor, and all whitespace, so
    /// spelling variants of the same chip compare equal.
    /// </summary>
    static readonly Regex s_noise = new(@"\((R|TM)\)|\bCPU\b|\bProcessor\b|\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Records with equal keys merge into one device. Devices sort by vendor (NVIDIA, AMD, Intel,
    /// then unknown), then worst verdict first, then by model or else CPU name, ignoring case.
    /// </summary>
    public static IReadOnlyList<FleetDevice> Devices(IEnumerable<FleetRecord> records)
        => records
            .GroupBy(KeyOf)
            .Select(g => new FleetDevice(g.Key, g.ToList()))
            .OrderBy(d => VendorOrder(d.GpuVendor))
            .ThenByDescending(d => Rank(d.Verdict))
            .ThenBy(d => d.Model ?? d.Cpu ?? "", StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// An issue's severity is the lowest enum value among its occurrences. Devices are
    /// deduplicated, and the count is of distinct records, so a record repeating a code counts
    /// once.
    /// </summary>
    public static IReadOnlyList<FleetIssue> Issues(IReadOnlyList<FleetDevice> devices)
        => devices
            .SelectMany(d => d.Records.SelectMany(r => r.Analysis.Findings
                .Where(f => f.Severity != FindingSeverity.Info).Select(f => (Device: d, Rec: r, F: f))))
            .GroupBy(x => x.F.Code)
            .Select(g => new FleetIssue(g.Key, g.Min(x => x.F.Severity),
                g.Select(x => x.Device).Distinct().ToList(),
                g.Select(x => x.Rec).Distinct().Count()))
            .OrderByDescending(i => i.Devices.Count)
            .ThenBy(i => i.Severity)
            .ThenBy(i => SessionAnalyzer.PriorityOf(i.Code))
            .ToList();

    /// <summary>
    /// Higher means worse; any unlisted verdict gets 0, which puts it after Healthy in the
    /// descending sort used by Devices.
    /// </summary>
    public static int Rank(AnalysisVerdict v) => v switch
    {
        AnalysisVerdict.Failed => 3,
        AnalysisVerdict.Issues => 2,
        AnalysisVerdict.Healthy => 1,
        _ => 0,
    };

    /// <summary>
    /// NVIDIA names are checked before AMD and Intel, so a string naming two vendors gets the first
    /// match. Blank or unrecognized input returns an empty string.
    /// </summary>
    public static string Vendor(string? gpu)
    {
        if (string.IsNullOrWhiteSpace(gpu)) return "";
        if (gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || gpu.Contains("GeForce", StringComparison.OrdinalIgnoreCase)) return "NVIDIA";
        if (gpu.Contains("AMD", StringComparison.OrdinalIgnoreCase) || gpu.Contains("Radeon", StringComparison.OrdinalIgnoreCase)) return "AMD";
        if (gpu.Contains("Intel", StringComparison.OrdinalIgnoreCase)) return "Intel";
        return "";
    }
    static int VendorOrder(string vendor) => vendor switch { "NVIDIA" => 0, "AMD" => 1, "Intel" => 2, _ => 3 };

    /// <summary>
    /// When the lookup returns its own key, treated here as a missing translation, the raw code is
    /// shown instead.
    /// </summary>
    public static string CodeName(string code)
    {
        var key = "analysis.code." + code;
        var v = Link.Core.Localization.L.T(key);
        return v == key ? code : v;
    }

    /// <summary>
    /// Example: "Intel(R) Core(TM) i7 CPU" becomes "intelcorei7".
    /// </summary>
    internal static string Normalize(string? x) => s_noise.Replace(x ?? "", "").ToLowerInvariant();

    internal static string KeyOf(FleetRecord r)
    {
        var s = r.Subject;
        var key = $"{Normalize(s.DeviceModel)}|{Normalize(s.Cpu)}|{Normalize(s.Gpu)}";
        // If all three parts normalize to empty, the key is "||". The directory is used instead,
        // so unidentified sessions don't merge into one device.
        return key == "||" ? "dir:" + r.Directory : key;
    }

    public static string ToCsv(IEnumerable<FleetRecord> records)
    {
        // Records without a start time sort first through DateTime.MinValue.
        var rows = records.OrderBy(r => r.StartedUtc ?? DateTime.MinValue).ToList();
        // Counter columns are the union of all records' keys in ordinal order; a record lacking a
        // key gets an empty cell.
        var counterKeys = rows.SelectMany(r => r.Analysis.Counters.Keys).Distinct().OrderBy(k => k, StringComparer.Ordinal).ToList();
        var sb = new StringBuilder();
        var header = new List<string>
        {
            "startedUtc", "planKind", "imported", "deviceModel", "deviceFamily", "cpu", "gpu", "os", "glassesModel", "runtimeVersion",
            "verdict", "issueCodes", "infoCodes", "headline", "folder",
        };
        header.AddRange(counterKeys);
        sb.AppendLine(string.Join(",", header.Select(Csv)));
        foreach (var r in rows)
        {
            var s = r.Subject;
            var cells = new List<string>
            {
                r.StartedUtc?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "",
                s.PlanKind ?? "", r.Imported ? "1" : "0", s.DeviceModel ?? "", s.DeviceFamily ?? "",
                s.Cpu ?? "", s.Gpu ?? "", s.Os ?? "", s.GlassesModel ?? "", s.RuntimeVersion ?? "",
                r.Analysis.Verdict.ToString().ToLowerInvariant(),
                string.Join(";", r.Analysis.Findings.Where(f => f.Severity != FindingSeverity.Info).Select(f => f.Code)),
                string.Join(";", r.Analysis.Findings.Where(f => f.Severity == FindingSeverity.Info).Select(f => f.Code)),
                r.Analysis.Headline,
                Path.GetFileName(r.Directory),
            };
            // Prints at most three decimals with no trailing zeros, e.g. 2.5 gives "2.5" and
            // 1.23456 gives "1.235".
            cells.AddRange(counterKeys.Select(k => r.Analysis.Counters.TryGetValue(k, out var v) ? v.ToString("0.###", CultureInfo.InvariantCulture) : ""));
            sb.AppendLine(string.Join(",", cells.Select(Csv)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Quotes a cell only when it holds a comma, quote or line break, doubling inner quotes: a"b,c
    /// becomes "a""b,c".
    /// </summary>
    static string Csv(string v) => v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
}
