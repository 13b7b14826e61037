namespace Link.Core.Bundle;

/// <summary>How much of the logs an export takes; the setting stores <see cref="Key"/>.</summary>
public sealed record LogExportRange(string Key, string AnalyticsName)
{
    public static readonly LogExportRange Session = new("session", "session");
    public static readonly LogExportRange Day = new("day", "last_24h");
    public static readonly LogExportRange Week = new("week", "last_7d");
    public static readonly LogExportRange Everything = new("all", "all");

    public static IReadOnlyList<LogExportRange> All { get; } = [Session, Day, Week, Everything];

    /// <summary>An unknown or missing key reads as the default, <see cref="Session"/>.</summary>
    public static LogExportRange FromKey(string? key)
        => All.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Session;
}
