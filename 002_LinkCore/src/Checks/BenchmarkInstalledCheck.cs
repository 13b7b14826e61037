/*
 * Decides whether the benchmark and the other known apps can be located under the current
 * settings. A missing benchmark fails at once. Other known apps that cannot be found only warn,
 * naming them. A pass shows the benchmark's modified date and path.
 */
using System.Globalization;
using Link.Core.Benchmark;
using Link.Core.Localization;

namespace Link.Core.Checks;

/// <summary>Can the benchmark and the other known apps be found?</summary>
public sealed class BenchmarkInstalledCheck : CheckBase, ISettingsFix
{
    public const string ProgramsSection = "programs";

    public override string Id       => "benchmark.installed";
    public override string Title    => L.T("check.benchmark.title");
    public override string FixLabel => L.T("check.benchmark.fix");
    public string SettingsSection   => ProgramsSection;

    public override Task<CheckResult> RunAsync(CheckContext context, CancellationToken cancellationToken)
    {
        var bench = OfficialApps.LocateBenchmark(context.Settings);
        if (bench.ExePath is null)
            return Task.FromResult(CheckResult.Fail(L.T("check.benchmark.missing"), L.T("check.benchmark.missingDetail")));

        // Entries flagged IsBenchmark are skipped because the benchmark was already located above.
        var missing = OfficialApps.Known
            .Where(a => !a.IsBenchmark && !OfficialApps.Locate(a, context.Settings).Found)
            .Select(a => a.Name)
            .ToList();

        if (missing.Count > 0)
        {
            var names = string.Join(L.T("analysis.listSeparator"), missing);
            return Task.FromResult(CheckResult.Warn(L.F("check.benchmark.othersMissing", names), L.F("check.benchmark.othersMissingDetail", names, bench.ExePath)));
        }

        // An unknown modified date becomes an empty string, so the ready message still formats
        // without a date.
        var d = bench.Modified?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        return Task.FromResult(CheckResult.Pass(L.F("check.benchmark.ready", d), bench.ExePath));
    }
}
