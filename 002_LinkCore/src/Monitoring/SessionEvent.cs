/*
 * Holds one session event stamped in Unix milliseconds; Code defaults to empty and Data to null.
 */
namespace Link.Core.Monitoring;

public sealed record SessionEvent(
    long EpochMs,
    string Kind,
    string Message,
    bool IsProblem,
    string Code = "",
    IReadOnlyDictionary<string, string>? Data = null)
{
    /// <summary>
    /// Shown as a local-zone, 24-hour clock time to the second.
    /// </summary>
    public string TimeText => DateTimeOffset.FromUnixTimeMilliseconds(EpochMs)
        .ToLocalTime().ToString("HH:mm:ss");
}
