/*
 * Stops the service: snapshots its process IDs, sets a named stop event, polls until those exit or
 * the stop timeout passes, then kills survivors.
 */
using Link.Core.Checks;
using Link.Core.Hosts;
using Link.Core.Runtime;

namespace Link.Core.Health;

public static class RuntimeRestart
{
    public static async Task StopAsync(IDeviceHost host, CancellationToken ct = default)
    {
        // Release the driver connection before the service process is stopped.
        if (OperatingSystem.IsWindows())
            RuntimeConnection.Instance.Release();
        // Tracking only these PIDs means a service started during the wait is neither awaited nor
        // killed.
        var stopping = ServiceStaleCheck.FindServiceProcesses(host).Select(p => p.Pid).ToHashSet();
        List<ProcessInfo> FindStopping()
        {
            return ServiceStaleCheck.FindServiceProcesses(host)
                .Where(p => stopping.Contains(p.Pid))
                .ToList();
        }

        // If setting the event fails, the wait is skipped and the tracked processes are killed at
        // once.
        if (host.SetNamedEvent("Local\\dorvivia-service-stop"))
        {
            var deadline = DateTime.UtcNow + RuntimeInfo.StopTimeout;
            while (FindStopping().Count > 0 && DateTime.UtcNow < deadline)
                await Task.Delay(250, ct);
        }

        foreach (var p in FindStopping())
        {
            try { host.KillProcess(p.Pid); }
            catch { /* ignore */ }
        }
        await Task.Delay(500, ct);
    }
}
