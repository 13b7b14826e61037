/*
 * Reports the power source and power plan. It adds a warning note for each condition that can skew
 * a benchmark: running on battery, or a recognised plan other than high or ultimate performance.
 */
using Link.Core.Hosts;
using Link.Core.Localization;

namespace Link.Core.Checks;

/// <summary>
/// Power source and power plan; records the conditions the result was taken under.
/// </summary>
public sealed class PowerCheck : CheckBase
{
    public override string Id    => "power";
    public override string Title => L.T("check.power.title");

    public override Task<CheckResult> RunAsync(CheckContext context, CancellationToken cancellationToken)
    {
        var p = context.Host.GetPowerInfo();
        List<string> notes = [];

        if (p.HasBattery && !p.OnAcPower)
            notes.Add(L.T("check.power.onBatteryNote"));
        // A null PowerPlan adds no note, though the plan's name may still appear in the summary.
        if (p.PowerPlan is { } plan && plan is not (PowerPlanKind.HighPerformance or PowerPlanKind.UltimatePerformance))
            notes.Add(L.F("check.power.planNote", p.PowerPlanName));

        // Machines without a battery are summarised as desktop. On battery at 40%, the summary is
        // the on-battery text followed by " 40%".
        var summary = p.HasBattery
            ? (p.OnAcPower ? L.T("check.power.onAc") : L.T("check.power.onBattery")) + (p.BatteryPercent is not null ? $" {p.BatteryPercent}%" : "")
            : L.T("check.power.desktop");
        if (p.PowerPlanName is not null) summary = L.F("check.power.withPlan", summary, p.PowerPlanName);

        return Task.FromResult(notes.Count == 0
            ? CheckResult.Pass(summary)
            : CheckResult.Warn(summary, string.Join("\n", notes)));
    }
}
