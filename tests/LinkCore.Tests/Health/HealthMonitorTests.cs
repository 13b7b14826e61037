/*
 * Tests HealthMonitor, which reads the service log together with the host's USB and process lists
 * on each Refresh and reports one state with a code, level and repair hint. Make writes the log,
 * adds the glasses and a service process with pid 4242, matching the Start line, and fixes the
 * clock. Tests then move the state by appending log lines, clearing host lists or advancing the
 * clock.
 */
using Xunit;
using Link.Core.Health;
using LinkCore.Tests.Hosts;

namespace LinkCore.Tests.Health;

public class HealthMonitorTests
{
    /// <summary>
    /// pid=4242 is the same id that the host's service process is given.
    /// </summary>
    const string Start = "===== dorvivia-service start 2026-12-14 12:00:00.000 pid=4242 =====";
    const string Attached = "INFO [glasses_sdk] attached: pid=0x1101";

    static readonly DateTime s_now = new(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);

    static (HealthMonitor Monitor, TestDeviceHost Host, string Log) Make(params string[] lines)
    {
        var log = Path.Combine(TestEnvironment.NewDir("health"), "dorvivia.log");
        File.WriteAllLines(log, lines);
        var host = new TestDeviceHost();
        host.Usb.Add(TestDeviceHost.LumaUltra());
        host.Processes.Add(TestDeviceHost.Service(4242));
        // The clock delegate reads this captured local, which Make never changes. The service-exit
        // test builds its own monitor so it can move the time.
        var now = s_now;
        return (new HealthMonitor(host, log, () => now, hubLog: (_, _) => { }), host, log);
    }

    [Fact]
    public void PollsTheLogAndRaisesEachChange()
    {
        var (monitor, _, log) = Make(Start, Attached);
        var raised = new List<string>();
        monitor.Changed += s => raised.Add(s.Code);

        // Refresh returns the current state and raises Changed only when the code changes. So
        // three refreshes, with the last two both in-xr, raise two events, and History records the
        // same two.
        var ready = monitor.Refresh();
        Assert.Equal("ready", ready.Code);
        Assert.Equal(HealthLevel.Ok, ready.Level);
        Assert.False(ready.IsProblem);

        // A session-started arbitration line moves the state from ready to in-xr.
        File.AppendAllLines(log, ["INFO [wish_arbitration] wish arbitration (session started): foreground=1"]);
        Assert.Equal("in-xr", monitor.Refresh().Code);
        Assert.Equal("in-xr", monitor.Refresh().Code);

        Assert.Equal(["ready", "in-xr"], raised);
        Assert.Equal(["ready", "in-xr"], monitor.History().Select(h => h.Code));
    }

    [Fact]
    public void AnIntegratedGpuPortIsAWarningNamingBothGpus()
    {
        // The two GPU names quoted in the warning line become Args, integrated GPU first.
        var (monitor, _, _) = Make(Start, Attached,
            "WARN [gpu_policy] the glasses are on a port of the integrated GPU 'Intel UHD 770'; XR needs a port of 'NVIDIA RTX 4070'");

        var state = monitor.Refresh();
        Assert.Equal("integrated-port", state.Code);
        Assert.Equal(HealthLevel.Warn, state.Level);
        Assert.Equal(HealthRepair.User, state.Repair);
        Assert.True(state.IsProblem);
        Assert.Equal(["Intel UHD 770", "NVIDIA RTX 4070"], state.Args);
    }

    [Theory]
    [InlineData(false, "service-crashed", HealthLevel.Error)]
    [InlineData(true, "service-stopped", HealthLevel.Ok)]
    public void AServiceThatGoesAwayCrashedUnlessItsLogSaysItExited(bool exited, string code, HealthLevel level)
    {
        var now = s_now;
        var log = Path.Combine(TestEnvironment.NewDir("health"), "dorvivia.log");
        File.WriteAllLines(log, [Start, Attached]);
        var host = new TestDeviceHost();
        host.Usb.Add(TestDeviceHost.LumaUltra());
        host.Processes.Add(TestDeviceHost.Service(4242));
        var monitor = new HealthMonitor(host, log, () => now, hubLog: (_, _) => { });
        Assert.Equal("ready", monitor.Refresh().Code);

        // The exit line is what tells a stop from a crash once the process is gone.
        if (exited) File.AppendAllLines(log, ["INFO [ipc_server_main_common] Server exiting"]);
        host.Processes.Clear();
        // A service that stopped on its own reads as starting for the restart grace, then as stopped.
        if (exited) Assert.Equal("starting", monitor.Refresh().Code);
        // 11 seconds is past the restart grace, so the state settles on stopped or crashed.
        now = now.AddSeconds(11);

        var state = monitor.Refresh();
        Assert.Equal(code, state.Code);
        Assert.Equal(level, state.Level);
        // Only the crashed state counts as recoverable by RuntimeRecoveryPolicy.
        Assert.Equal(!exited, RuntimeRecoveryPolicy.Recoverable(state.Code));
    }

    [Fact]
    public void ASecondInstanceThatDiedAsADuplicateDoesNotHideTheRunningOne()
    {
        // A later start line for pid 5000 ends in an error. The state still reads ready because
        // process 4242, named in the first start line, is still running.
        var (monitor, _, _) = Make(Start, Attached,
            "===== dorvivia-service start 2026-12-14 12:05:00.000 pid=5000 =====",
            "ERROR [ipc] This service instance cannot continue");
        Assert.Equal("ready", monitor.Refresh().Code);
    }

    [Fact]
    public void NoGlassesIsAnErrorForTheUser()
    {
        var (monitor, host, _) = Make(Start, Attached);
        // With the USB list emptied, the state is no-glasses with a user repair, though the
        // service still runs.
        host.Usb.Clear();
        var state = monitor.Refresh();
        Assert.Equal("no-glasses", state.Code);
        Assert.Equal(HealthRepair.User, state.Repair);
    }
}
