/*
 * Checks the recovery pieces. RuntimeRecoveryPolicy decides when a runtime repair may begin.
 * RuntimeRestart.StopAsync is run against the test device host. RuntimeWerWatcher turns an unclean
 * service quit into a crash event when the Application event log holds a matching error report.
 * Every call is given its time explicitly, so each gate is checked at exact offsets from T0.
 */
using Xunit;
using Link.Core.Health;
using Link.Core.Hosts;
using LinkCore.Tests.Hosts;

namespace LinkCore.Tests.Health;

public class RuntimeRecoveryTests
{
    static readonly DateTime T0 = new(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void RepairsTwicePerEpisodeWithTenSecondsBetween()
    {
        // Trace: a begin at T0 passes, and a second begin while one is open fails. After Complete
        // at T0, a retry 5 s later fails and one 10 s later passes. After that second Complete the
        // budget of two is spent, so nothing begins even 60 s later.
        var policy = new RuntimeRecoveryPolicy();
        Assert.True(policy.TryBegin("service-crashed", T0, connected: true, blocked: false));
        Assert.False(policy.TryBegin("service-crashed", T0, true, false));   // one at a time
        policy.Complete(T0);
        Assert.False(policy.TryBegin("service-crashed", T0.AddSeconds(5), true, false));   // retry gate
        Assert.True(policy.TryBegin("service-crashed", T0.AddSeconds(10), true, false));
        policy.Complete(T0.AddSeconds(10));
        Assert.True(policy.Exhausted);
        Assert.False(policy.TryBegin("service-crashed", T0.AddSeconds(60), true, false));

        // Thirty healthy seconds in a row give the budget back.
        policy.Observe("ready", T0.AddSeconds(60), true);
        // Two ready observations 30 s apart, both with glasses connected, are what clear Exhausted
        // here.
        policy.Observe("ready", T0.AddSeconds(90), true);
        Assert.False(policy.Exhausted);
    }

    [Theory]
    [InlineData("no-glasses", true, false)]       // a cable problem is for a person
    [InlineData("service-crashed", false, false)] // glasses unplugged
    [InlineData("service-crashed", true, true)]   // something blocks the repair
    public void DoesNotRepairWhatItCannot(string code, bool connected, bool blocked) =>
        Assert.False(new RuntimeRecoveryPolicy().TryBegin(code, T0, connected, blocked));

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task StoppingTheRuntimeKillsTheServicesTheStopSignalDidNotEnd(bool serviceStops, bool killed)
    {
        // When NamedEventWorks is false, the host records the event but does not run OnNamedEvent.
        // Pid 4242 then stays, and StopAsync has to kill it. In both cases the unrelated pid 1 is
        // left alone.
        var host = new TestDeviceHost { NamedEventWorks = serviceStops };
        host.Processes.Add(TestDeviceHost.Service(4242));
        host.Processes.Add(new ProcessInfo(1, "explorer", null, 10));
        // A service that hears the stop event exits.
        host.OnNamedEvent = _ => host.Processes.RemoveAll(p => p.Pid == 4242);

        await RuntimeRestart.StopAsync(host);

        Assert.Equal(["Local\\dorvivia-service-stop"], host.NamedEvents);
        Assert.Equal(killed ? [4242] : [], host.Killed);
        Assert.Equal([1], host.Processes.Select(p => p.Pid));
    }

    const string WerRow = """
        <Events><Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><Provider Name='Application Error'/>
        <EventID>1000</EventID><TimeCreated SystemTime='2026-12-14T12:00:05.000Z'/></System><EventData>
        <Data Name='AppName'>dorvivia-service.exe</Data><Data Name='ModuleName'>vulkan-1.dll</Data>
        <Data Name='ExceptionCode'>C0000005</Data><Data Name='FaultingOffset'>00001a2B</Data></EventData></Event></Events>
        """;

    [Fact]
    public void AnUncleanQuitWithAMatchingErrorReportBecomesAServiceCrash()
    {
        // Only the Application log answers with a report. The watcher's clock reads 10 s after T0.
        var host = new TestDeviceHost { EventLog = (log, _) => log == "Application" ? WerRow : null };
        var watcher = new RuntimeWerWatcher(host, () => T0.AddSeconds(10));
        var quit = new RuntimeLogEvents.Event("runtime:service_quit",
            new() { ["exit_reason"] = "unclean", ["was_in_xr"] = true, ["uptime_s"] = 300 });

        var crash = Assert.Single(watcher.Process(quit));
        Assert.Equal("runtime:service_crash", crash.Name);
        Assert.Equal("wer", (string?)crash.Props["source"]);
        Assert.Equal("0xc0000005", (string?)crash.Props["exception_code"]);
        Assert.Equal("vulkan-1+0x1a2b", (string?)crash.Props["top_frame"]);
        // The quit's uptime_s of 300 comes back as 295, which is 5 less and matches the gap
        // between the report's time and the watcher's clock. The exception code and the module
        // plus offset are normalised to the forms asserted above.
        Assert.Equal(295, (int?)crash.Props["uptime_s"]);
        Assert.True((bool?)crash.Props["was_in_xr"]);
    }

    [Fact]
    public void AnUncleanQuitWithoutAnErrorReportPassesThrough()
    {
        // With the default EventLog returning null for every log, no report matches, and the quit
        // comes back as the very same instance.
        var watcher = new RuntimeWerWatcher(new TestDeviceHost(), () => T0);
        var quit = new RuntimeLogEvents.Event("runtime:service_quit", new() { ["exit_reason"] = "unclean", ["uptime_s"] = 30 });
        Assert.Same(quit, Assert.Single(watcher.Process(quit)));
    }
}
