/*
 * Fails when a process is already listening on the configured benchmark TCP port, naming that
 * process where it can, and passes when the port is free.
 */
using System.Diagnostics;
using Link.Core.Localization;

namespace Link.Core.Checks;

/// <summary>Is another process listening on the command port?</summary>
public sealed class CommandPortCheck : CheckBase
{
    public override string Id       => "port.command";
    public override string Title    => L.T("check.port.title");
    public override string FixLabel => L.T("check.recheck");

    public override Task<CheckResult> RunAsync(CheckContext context, CancellationToken cancellationToken)
    {
        var port = context.Settings.BenchmarkPort;

        if (context.Host.IsTcpPortListening(port, out var pid))
        {
            var who = "";
            // The process may have exited after the port probe, or may not be readable. Any
            // exception here falls back to a message with only the PID.
            try
            {
                using var p = Process.GetProcessById(pid);
                who = L.F("check.port.owner", p.ProcessName, pid);
            }
            catch { who = L.F("check.port.ownerPid", pid); }

            return Task.FromResult(CheckResult.Fail(
                L.F("check.port.busy", port, who),
                L.T("check.port.busyDetail")));
        }

        return Task.FromResult(CheckResult.Pass(L.T("check.port.free")));
    }
}
