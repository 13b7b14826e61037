/*
 * Finds running service processes and reports who is using them, so the fix can stop a service
 * that is left running. Processes are matched by service executable names without their extension.
 * With one or more clients the check passes. With no clients, or when the client list is
 * unavailable, it warns. The fix stops the runtime.
 */
using System.IO;
using Link.Core.Hosts;
using Link.Core.Health;
using Link.Core.Localization;
using Link.Core.Runtime;

namespace Link.Core.Checks;

/// <summary>Is the service running, and is anyone using it?</summary>
public sealed class ServiceStaleCheck : CheckBase
{
    public override string Id      => "service.stale";
    public override string Title   => L.T("check.service.title");
    public override string FixLabel => L.T("check.service.fix");

    public static IReadOnlyList<ProcessInfo> FindServiceProcesses(IDeviceHost host) =>
        RuntimeInfo.ServiceExeNames.Select(n => Path.GetFileNameWithoutExtension(n))
                   .SelectMany(host.GetProcessesByName)
                   .Where(p => p.Threads != 0)
                   .ToList();

    public override Task<CheckResult> RunAsync(CheckContext context, CancellationToken cancellationToken)
    {
        var procs = FindServiceProcesses(context.Host);
        if (procs.Count == 0)
            return Task.FromResult(CheckResult.Pass(L.T("check.service.notRunning")));

        var clients = context.RuntimeClients();
        if (clients is { Count: > 0 })
        {
            // Clients are grouped by name. For example, two "App" clients and one "Tool" give
            // "App" with a repeat count of 2, then "Tool". The foreground marker is added only
            // when there is more than one group.
            var groups = clients.GroupBy(c => c.Name)
                                .Select(g => (g.Key, Count: g.Count(), Fg: g.Any(c => c.Foreground)))
                                .ToList();
            string FormatGroup((string n, int c, bool f) g)
            {
                string a = g.c > 1 ? L.F("health.client.repeat", g.n, g.c) : g.n;
                return g.f && groups.Count > 1 ? L.F("health.client.foreground", a) : a;
            }
            var clientList = string.Join(L.T("health.client.separator"), groups.Select(FormatGroup));

            // Up to two groups are listed inline. With three or more, the summary names the first
            // group and the total client count, and the full list moves to the detail.
            return Task.FromResult(groups.Count <= 2
                ? CheckResult.Pass(L.F("check.service.inUse", clientList))
                : CheckResult.Pass(L.F("check.service.inUseMany", FormatGroup(groups[0]), clients.Count),
                                   L.F("check.service.inUseDetail", clientList)));
        }

        // Only the first process found supplies the start time, shown as HH:mm in the invariant
        // culture.
        var p    = procs[0];
        var since = p.StartTime.HasValue
            ? L.F("check.service.since", p.StartTime.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture))
            : "";

        // A null client list means the users could not be determined, which gets its own detail.
        // An empty list means the service is idle.
        return Task.FromResult(clients is null
            ? CheckResult.Warn(L.F("check.service.running", since), L.T("check.service.unknownUsersDetail"))
            : CheckResult.Warn(L.F("check.service.idle", since), L.T("check.service.runningDetail")));
    }

    protected override Task DoFixAsync(CheckContext context, CancellationToken cancellationToken) =>
        RuntimeRestart.StopAsync(context.Host, cancellationToken);
}
