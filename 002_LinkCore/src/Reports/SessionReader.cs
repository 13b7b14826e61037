using System;

namespace Link.Core.Reports;

public sealed record SessionListEntry(string Directory, string Id, DateTime? StartedUtc, string PlanName,
    string Outcome, string GlassesModel, double? AppFpsAvg, int Problems, int RenderLogSeconds, bool Imported,
    string ZipPath)
{
    /// <summary>
    /// Null stays null; otherwise converts using the machine's current time zone.
    /// </summary>
    public DateTime? StartedLocal => StartedUtc?.ToLocalTime();
}

public sealed record SessionKpis(int RenderLogSeconds, double? AppFpsAvg, double? AppFpsLow5, double? WarpOnTimePct,
    int? DropTotal, double? DropsPerMinute, int? AppLateTotal, double? AppLatePerMinute, double? M2pAvgMs,
    double? AppCostAvgMs, int ProblemEvents);

public sealed record SessionFile(string RelativePath, string FullPath, long Bytes);

public sealed record DisplayFact(string Name, int Width, int Height, int? RefreshHz, bool IsPrimary, string Adapter)
{
    /// <summary>
    /// A display counts as the glasses when its name contains "DORVIVIA" in any case, or when it
    /// reports 1920x1200 or 3840x1200, so any other display with those sizes also matches.
    /// </summary>
    public bool IsGlasses => Name.Contains("DORVIVIA", StringComparison.OrdinalIgnoreCase) || (Height == 1200 && (Width == 1920 || Width == 3840));
}
