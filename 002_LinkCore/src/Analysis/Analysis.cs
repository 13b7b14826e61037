using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Link.Core.Localization;
using Link.Core.Reports;

namespace Link.Core.Analysis;

/// <summary>Gravest first: callers sort ascending to put the gravest findings on top.</summary>
public enum FindingSeverity { Critical, Warning, Info }

public enum AnalysisVerdict { Healthy, Issues, Failed, NoData }

/// <summary>
/// One thing the app noticed while it had the session in hand, identified by a code, a severity and a title,
/// optionally with detail, a hint and the instants (in seconds) it was seen at.
/// </summary>
public sealed record Finding(string Code,
                             FindingSeverity Severity,
                             string Title,
                             string? Detail = null,
                             string? Hint = null,
                             IReadOnlyList<double>? AtSeconds = null)
{
    /// <summary>Empty when there are no instants — never null.</summary>
    public IReadOnlyList<double> Times => AtSeconds ?? Array.Empty<double>();
}

/// <summary>The device / OS / glasses the bundle was recorded on, for the facts box.</summary>
public sealed record SessionSubject(string? DeviceModel, string? DeviceFamily, string? Cpu, string? Gpu,
                                    string? Os, string? GlassesModel, string? RuntimeVersion, string? PlanKind);

/// <summary>
/// The summary of a finished recording, as the app wrote it to <c>analysis.json</c>.
///
/// The file carries a <b>language</b> and an <b>analyzer version</b>: a note is prose, so it is only read back
/// by a build with the same language and the same analyzer version.
/// </summary>
public sealed record SessionAnalysis(int AnalyzerVersion,
                                     AnalysisVerdict Verdict,
                                     string Headline,
                                     IReadOnlyList<Finding> Findings,
                                     IReadOnlyDictionary<string, double> Counters,
                                     SessionSubject? Subject = null)
{
    public int CriticalCount => Findings.Count(f => f.Severity == FindingSeverity.Critical);
    public int WarningCount => Findings.Count(f => f.Severity == FindingSeverity.Warning);
    /// <summary>
    /// Info findings are excluded, so IssueCount counts only warnings and criticals.
    /// </summary>
    public int IssueCount => CriticalCount + WarningCount;

    public const string FileName = "analysis.json";
    /// <summary>
    /// TryRead rejects any file whose schema string differs from this value.
    /// </summary>
    public const string Schema = "dorvivia-link-analysis/1";

    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, // subject's members are read back as deviceModel, cpu, …
    };

    public void Write(string bundleDirectory)
    {
        // An existing analysis.json in the bundle is overwritten.
        string? path = System.IO.Path.Combine(bundleDirectory, FileName);
        var doc = new
        {
            schema = Schema,
            analyzerVersion = AnalyzerVersion,
            generated = DateTime.UtcNow,
            language = L.Language,
            verdict = Verdict.ToString().ToLowerInvariant(),
            headline = Headline,
            findings = Findings.Select(f => new
            {
                code = f.Code,
                severity = f.Severity.ToString().ToLowerInvariant(),
                title = f.Title,
                detail = f.Detail,
                hint = f.Hint,
                atSeconds = f.Times.Count == 0 ? null : f.Times.Select(t => System.Math.Round(t, 1)),
            }),
            counters = Counters,
            subject = Subject == null ? null : new
            {
                Subject.DeviceModel,
                Subject.DeviceFamily,
                Subject.Cpu,
                Subject.Gpu,
                Subject.Os,
                Subject.GlassesModel,
                Subject.RuntimeVersion,
                Subject.PlanKind,
            },
        };
        System.IO.File.WriteAllText(path, JsonSerializer.Serialize(doc, s_json));
    }

    /// <summary>Null when absent, when it fails to parse, or when it was written by a different build or language.</summary>
    public static SessionAnalysis? TryRead(string bundleDirectory, int requiredVersion)
    {
        using JsonDocument? document = JsonRead.TryParseFile(System.IO.Path.Combine(bundleDirectory, FileName));
        if (document == null) return null;
        JsonElement root = document.RootElement;
        if (JsonRead.Str(root, "schema") != Schema) return null;
        // A missing or non-numeric analyzerVersion becomes -1, so it matches only a caller that
        // asks for -1. A fractional value is truncated by the cast: 3.7 is read as 3.
        if ((int)(JsonRead.Num(root, "analyzerVersion") ?? -1d) != requiredVersion) return null;

        // A note prose-written in one language, read by a build believing another, shows the reader both.
        if (!string.Equals(JsonRead.Str(root, "language"), L.Language, StringComparison.OrdinalIgnoreCase))
            return null;

        var findings = new List<Finding>();
        foreach (JsonElement el in JsonRead.Arr(root, "findings"))
        {
            string? sev = JsonRead.Str(el, "severity");
            // A finding whose severity is missing or not a FindingSeverity name is dropped, and
            // the rest of the file is still read. Parsing ignores case, so the lowercase names
            // Write produces are accepted.
            if (!Enum.TryParse<FindingSeverity>(sev, ignoreCase: true, out FindingSeverity severity)) continue;
            var at = JsonRead.Arr(el, "atSeconds").Where(t => t.ValueKind == JsonValueKind.Number)
                                                  .Select(t => t.GetDouble()).ToList();
            findings.Add(new Finding(
                JsonRead.Str(el, "code") ?? "",
                severity,
                JsonRead.Str(el, "title") ?? "",
                JsonRead.Str(el, "detail"),
                JsonRead.Str(el, "hint"),
                at));
        }

        var counters = new Dictionary<string, double>();
        // Only numeric counter values survive. Non-number entries are skipped rather than failing
        // the whole read.
        if (root.TryGetProperty("counters", out JsonElement c) && c.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty p in c.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Number) counters[p.Name] = p.Value.GetDouble();

        SessionSubject? subject = null;
        if (root.TryGetProperty("subject", out JsonElement s) && s.ValueKind == JsonValueKind.Object)
            subject = new SessionSubject(
                JsonRead.Str(s, "deviceModel"), JsonRead.Str(s, "deviceFamily"), JsonRead.Str(s, "cpu"),
                JsonRead.Str(s, "gpu"), JsonRead.Str(s, "os"), JsonRead.Str(s, "glassesModel"),
                JsonRead.Str(s, "runtimeVersion"), JsonRead.Str(s, "planKind"));

        // An unreadable verdict rejects the whole file, even though findings and counters were
        // already parsed. The caller then recomputes the analysis.
        if (!Enum.TryParse<AnalysisVerdict>(JsonRead.Str(root, "verdict"), ignoreCase: true,
                                            out AnalysisVerdict verdict))
            return null;

        // requiredVersion equals the stored version at this point, because the check above passed.
        return new SessionAnalysis(requiredVersion, verdict, JsonRead.Str(root, "headline") ?? "",
                                   findings, counters, subject);
    }
}
