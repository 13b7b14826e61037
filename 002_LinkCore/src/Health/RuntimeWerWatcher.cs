/*
 * Converts runtime events and Windows event log evidence into the events the GUI shows. Process
 * holds GPU device failures in a pending list and swaps an unclean service quit for a service
 * crash built from matching Application Error rows. Tick later releases each pending GPU event
 * once TdrWait has passed, tagging it from Display 4101 entries, and on each PollEvery cadence
 * scans Application Error 1000 rows since the last successful scan for crashes in client modules.
 * _gate guards the pending list and the poll schedule, while _polling stops two Tick calls from
 * overlapping.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Link.Core.Hosts;
namespace Link.Core.Health;
/// <summary>Turns Windows Error Reporting evidence into the structured runtime events the GUI understands.</summary>
public sealed class RuntimeWerWatcher {
  public static readonly TimeSpan PollEvery = TimeSpan.FromMinutes(2);
  public static readonly TimeSpan TdrWait = TimeSpan.FromSeconds(20);
  /// <summary>
  /// The cap spans the watcher's whole life, because _clientCrashes is only ever incremented.
  /// </summary>
  public const int MaxClientCrashes = 5;
  private const string ServiceExe = "dorvivia-service.exe";
  private static readonly HashSet<string> ClientModules = new(StringComparer.OrdinalIgnoreCase) {
    "openxr_dorvivia.dll", "openxr_dorvivia_inproc.dll", "dorvivia_control.dll" };
  private static readonly Regex EventRx = new("<Event[\\s>].*?</Event>", RegexOptions.Compiled | RegexOptions.Singleline);
  private static readonly Regex TimeRx = new("SystemTime=['\"](?<t>[^'\"]+)['\"]", RegexOptions.Compiled);
  private static readonly Regex DataRx = new("<Data Name=['\"](?<k>\\w+)['\"]>(?<v>[^<]*)</Data>", RegexOptions.Compiled);
  public sealed record AppError(DateTime Utc, string App, string Module, string Code, string Offset);
  private readonly IDeviceHost _host;
  private readonly Func<DateTime> _clock;
  private readonly object _gate = new();
  private DateTime _since;
  private DateTime _nextPoll;
  private int _clientCrashes, _polling;
  private readonly List<(DateTime At, RuntimeLogEvents.Event E)> _gpuPending = new();
  public RuntimeWerWatcher(IDeviceHost host, Func<DateTime>? clock = null) {
    _host = host; _clock = clock ?? (() => DateTime.UtcNow);
    // _since starts at construction, so crash rows written before the watcher existed are never
    // reported.
    _since = _clock(); _nextPoll = _since + PollEvery;
  }
  /// <summary>Some events must wait for companion WER evidence instead of surfacing as a raw runtime event.</summary>
  public IReadOnlyList<RuntimeLogEvents.Event> Process(RuntimeLogEvents.Event e) {
    if (e.Name == "runtime:gpu_device_fail") {
      lock (_gate) _gpuPending.Add((_clock(), e));
      return Array.Empty<RuntimeLogEvents.Event>();
    }
    // A missing exit_reason casts to null, and an unclean quit with no matching service row falls
    // through to the raw event.
    if (e.Name == "runtime:service_quit" && (string?)e.Props["exit_reason"] == "unclean" && ServiceCrashFor(e) is { } crash)
      return new[] { crash };
    return new[] { e };
  }
  /// <summary>Flushes delayed GPU correlations and, on the normal 2-minute cadence, newly written WER rows.</summary>
  public IReadOnlyList<RuntimeLogEvents.Event> Tick() {
    // A concurrent caller gets an empty list; its due items stay in _gpuPending for the next tick.
    if (Interlocked.Exchange(ref _polling, 1) == 1) return Array.Empty<RuntimeLogEvents.Event>();
    try {
      var now = _clock();
      List<RuntimeLogEvents.Event>? events = null;
      List<(DateTime At, RuntimeLogEvents.Event E)> due;
      bool poll;
      lock (_gate) {
        // Both lines test against the same now, so the removed items are exactly the ones copied
        // out. Example: a failure at 12:00:00 is kept at 12:00:19 and released at 12:00:20.
        due = _gpuPending.Where(p => now - p.At >= TdrWait).ToList();
        _gpuPending.RemoveAll(p => now - p.At >= TdrWait);
        // The next poll is scheduled from now, so a late tick causes no catch-up polls.
        poll = now >= _nextPoll; if (poll) _nextPoll = now + PollEvery;
      }
      foreach (var (at, e) in due) {
        var near = TdrNear(at);
        // When the System log query returns null, is_tdr is left unset rather than false.
        if (near.HasValue) e.Props["is_tdr"] = near.Value;
        (events ??= new()).Add(e);
      }
      if (poll) foreach (var crash in ClientCrashes(now)) (events ??= new()).Add(crash);
      return events ?? (IReadOnlyList<RuntimeLogEvents.Event>)Array.Empty<RuntimeLogEvents.Event>();
    } finally { Interlocked.Exchange(ref _polling, 0); }
  }
  private IEnumerable<RuntimeLogEvents.Event> ClientCrashes(DateTime now) {
    var rows = AppErrors(_since, now);
    // _since advances only after a successful query, so a failed read retries the same window next
    // poll.
    if (rows == null) yield break;
    _since = now;
    foreach (var row in rows.OrderBy(x => x.Utc)) {
      if (!ClientModules.Contains(row.Module) || row.App.Equals(ServiceExe, StringComparison.OrdinalIgnoreCase)) continue;
      // Past the cap the loop stops, and every later poll stops at its first matching row.
      if (++_clientCrashes > MaxClientCrashes) break;
      yield return new("runtime:client_crash", new JsonObject {
        ["app_name"] = HealthMonitor.NormalizeAppName(Path.GetFileNameWithoutExtension(row.App)),
        ["exception_code"] = "0x" + row.Code.ToLowerInvariant(), ["faulting_module"] = row.Module.ToLowerInvariant(),
        ["offset"] = Hex(row.Offset) });
    }
  }
  /// <summary>Service crashes are self-correlating: match the service quit uptime with dorvivia-service.exe WER rows.</summary>
  private RuntimeLogEvents.Event? ServiceCrashFor(RuntimeLogEvents.Event quit) {
    if (quit.Props["uptime_s"] is not JsonValue value || !value.TryGetValue(out int uptime)) return null;
    var now = _clock();
    // The window reaches back over the service's uptime plus 10 seconds. Example: uptime 300 at
    // 12:10:00 searches 12:04:50 to 12:10:00.
    var rows = AppErrors(now.AddSeconds(-uptime - 10), now);
    if (rows?.Where(x => x.App.Equals(ServiceExe, StringComparison.OrdinalIgnoreCase)).OrderByDescending(x => x.Utc).FirstOrDefault() is not { } hit) return null;
    var props = new JsonObject {
      ["exception_code"] = "0x" + hit.Code.ToLowerInvariant(), ["source"] = "wer",
      ["top_frame"] = Path.GetFileNameWithoutExtension(hit.Module).ToLowerInvariant() + "+" + Hex(hit.Offset) };
    foreach (var key in new[] { "was_in_xr", "run_version" }) if (quit.Props[key] is { } v) props[key] = v.DeepClone();
    // Reports uptime at the crash row rather than at the quit. Example: uptime 300 with the row 4
    // seconds old gives 296, never below 0.
    props["uptime_s"] = Math.Max(0, uptime - (int)(now - hit.Utc).TotalSeconds);
    return new("runtime:service_crash", props);
  }
  private List<AppError>? AppErrors(DateTime from, DateTime to) {
    var filter = $"*[System[Provider[@Name='Application Error'] and (EventID=1000) and {TimeRange(from, to)}]]";
    var xml = _host.QueryEventLogXml("Application", filter, 50);
    return xml is null ? null : ParseAppErrors(xml);
  }
  private bool? TdrNear(DateTime at) {
    var filter = $"*[System[Provider[@Name='Display'] and (EventID=4101) and {TimeRange(at.AddSeconds(-60), at + TdrWait)}]]";
    var xml = _host.QueryEventLogXml("System", filter, 5);
    // Any Event element in the result counts as a TDR.
    return xml is null ? null : EventRx.IsMatch(xml);
  }
  private static string TimeRange(DateTime from, DateTime to) => $"TimeCreated[@SystemTime>='{from:yyyy-MM-ddTHH:mm:ss.fffZ}' and @SystemTime<='{to:yyyy-MM-ddTHH:mm:ss.fffZ}']";
  public static List<AppError> ParseAppErrors(string xml) {
    var rows = new List<AppError>();
    foreach (Match match in EventRx.Matches(xml)) {
      var t = TimeRx.Match(match.Value);
      // Events without a parsable SystemTime are skipped; the styles keep times in UTC.
      if (!t.Success || !DateTime.TryParse(t.Groups["t"].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)) continue;
      var data = DataRx.Matches(match.Value).ToDictionary(m => m.Groups["k"].Value, m => m.Groups["v"].Value, StringComparer.Ordinal);
      // Rows missing AppName, ModuleName or ExceptionCode are dropped; the offset defaults to
      // empty.
      if (data.TryGetValue("AppName", out var app) && data.TryGetValue("ModuleName", out var module) && data.TryGetValue("ExceptionCode", out var code))
        rows.Add(new(at, app, module, code, data.GetValueOrDefault("FaultingOffset") ?? ""));
    }
    return rows;
  }
  private static string Hex(string s) {
    // Strips leading zeros and an optional x prefix. Example: "0x0010" becomes "0x10", and ""
    // becomes "0x0".
    var value = s.Trim().TrimStart('0').ToLowerInvariant(); if (value.StartsWith('x')) value = value[1..].TrimStart('0');
    return "0x" + (value.Length == 0 ? "0" : value);
  }
}
