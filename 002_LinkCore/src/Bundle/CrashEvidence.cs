using System.Text.RegularExpressions;
using Link.Core.Benchmark;
using Link.Core.Hosts;
using Link.Core.Logs;

namespace Link.Core.Bundle;

/// <summary>How much crash evidence a session left; the files themselves are in the session's crash folder.</summary>
public sealed record CrashEvidenceSummary(int ApplicationEvents, int GpuEvents, int UnityCrashes, int WerReports, int DumpFiles);

/// <summary>
/// Gathers what Windows and Unity wrote about crashes during a session into &lt;session&gt;\crash:
/// Application Error events, Display (TDR) events, Unity crash folders of the launched apps, and
/// Windows Error Reporting reports; crash dumps are only counted.
/// </summary>
public static class CrashEvidence
{
    static readonly Regex s_event = new(@"<Event[\s>]", RegexOptions.Compiled);

    public static CrashEvidenceSummary Collect(IDeviceHost host, SessionRecord record, string sessionDir)
    {
        var from = record.StartedUtc.AddMinutes(-1);
        var to = record.EndedUtc ?? DateTime.UtcNow;
        var dir = Path.Combine(sessionDir, "crash");
        Directory.CreateDirectory(dir);
        var range = $"TimeCreated[@SystemTime>='{from:yyyy-MM-ddTHH:mm:ss.fffZ}' and @SystemTime<='{to:yyyy-MM-ddTHH:mm:ss.fffZ}']";

        int Events(string log, string provider, string file)
        {
            var xml = host.QueryEventLogXml(log, $"*[System[Provider[@Name='{provider}'] and {range}]]", 50);
            if (string.IsNullOrEmpty(xml)) return 0;
            File.WriteAllText(Path.Combine(dir, file), PrivacyScrubber.Scrub(xml));
            return s_event.Matches(xml).Count;
        }
        var application = Events("Application", "Application Error", "application-events.xml");
        var gpu = Events("System", "Display", "gpu-events.xml");

        // Unity writes a Crash_<time> folder under %TEMP%\<company>\<product>\Crashes.
        var unity = 0;
        foreach (var app in record.LaunchedApps)
            foreach (var (company, product) in UnityPlayerLog.DirNames(app.ExePath).Distinct())
                foreach (var crash in Written(Path.Combine(Path.GetTempPath(), company, product, "Crashes"), from, to, directories: true))
                    unity += CopyFolder(crash, Path.Combine(dir, "unity", Path.GetFileName(crash))) ? 1 : 0;

        // WER keeps one folder per report, its name carrying the exe name; only the launched apps' and the runtime's count.
        var exes = record.LaunchedApps.Select(a => Path.GetFileName(a.ExePath)).Append("dorvivia-service.exe").ToList();
        var wer = 0;
        foreach (var root in new[] { LinkPaths.ProgramData, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
            foreach (var kind in new[] { "ReportArchive", "ReportQueue" })
                foreach (var report in Written(Path.Combine(root, "Microsoft", "Windows", "WER", kind), from, to, directories: true))
                    if (exes.Any(e => Path.GetFileName(report).Contains(e, StringComparison.OrdinalIgnoreCase))
                        && CopyFolder(report, Path.Combine(dir, "wer", Path.GetFileName(report)), "*.wer"))
                        wer++;

        var dumps = Written(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps"), from, to, directories: false)
            .Count(f => f.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase));
        return new CrashEvidenceSummary(application, gpu, unity, wer, dumps);
    }

    static IEnumerable<string> Written(string dir, DateTime fromUtc, DateTime toUtc, bool directories)
    {
        try
        {
            if (!Directory.Exists(dir)) return [];
            var items = directories ? Directory.GetDirectories(dir) : Directory.GetFiles(dir);
            return items.Where(p => (directories ? Directory.GetLastWriteTimeUtc(p) : File.GetLastWriteTimeUtc(p)) is var t && t >= fromUtc && t <= toUtc.AddMinutes(1)).ToList();
        }
        catch { return []; }
    }

    /// <summary>Copies the text files of a report folder (logs, .wer, .json), scrubbed; dumps stay behind.</summary>
    static bool CopyFolder(string source, string target, string pattern = "*")
    {
        try
        {
            Directory.CreateDirectory(target);
            foreach (var f in Directory.GetFiles(source, pattern).Where(f => !f.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)))
                File.WriteAllBytes(Path.Combine(target, Path.GetFileName(f)), PrivacyScrubber.ScrubUtf8(File.ReadAllBytes(f)));
            return true;
        }
        catch { return false; }
    }
}
