/*
 * Tests RuntimeLogEvents, which is fed service log lines one at a time and turns them into
 * telemetry events. Step may return null for a line that yields nothing, which Feed treats as no
 * events. The parser keeps the current run between calls, so the order of lines decides what is
 * emitted.
 */
using Xunit;
using Link.Core.Health;

namespace LinkCore.Tests.Health;

public class RuntimeLogEventsTests
{
    static List<RuntimeLogEvents.Event> Feed(RuntimeLogEvents parser, params string[] lines) =>
        lines.SelectMany(l => parser.Step(l) ?? []).ToList();

    [Fact]
    public void ACrashTraceBecomesOneServiceCrashNamedByItsFirstNonSystemFrame()
    {
        // The crash event takes the exception code in lower case, the thread, the first frame
        // outside ntdll, and the version from the earlier started line.
        var events = Feed(new RuntimeLogEvents(),
            "===== dorvivia-service start",
            "INFO service started: version 2.4.1",
            "=== CRASH: EXCEPTION_ACCESS_VIOLATION (0xC0000005) at 0x00007FF6, thread 1234 ===",
            "ERROR [log_frames]  #00 ntdll!RtlUserThreadStart+0x21",
            "ERROR [log_frames]  #01 dorvivia_comp!render_frame+0x2a",
            "=== end of crash trace ===");

        var crash = Assert.Single(events);
        Assert.Equal("runtime:service_crash", crash.Name);
        Assert.Equal("0xc0000005", (string?)crash.Props["exception_code"]);
        Assert.Equal("1234", (string?)crash.Props["thread"]);
        Assert.Equal("dorvivia_comp!render_frame+0x2a", (string?)crash.Props["top_frame"]);
        Assert.Equal("2.4.1", (string?)crash.Props["run_version"]);
    }

    [Fact]
    public void ARunThatNeverExitedIsReportedUncleanAtTheNextStart()
    {
        var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        // The clock is injected, so the uptime is measured between the two start lines: 300
        // seconds.
        var parser = new RuntimeLogEvents(() => now);
        Assert.Empty(Feed(parser, "===== dorvivia-service start"));
        now = now.AddSeconds(300);

        var quit = Assert.Single(Feed(parser, "===== dorvivia-service start"));
        Assert.Equal("runtime:service_quit", quit.Name);
        Assert.Equal("unclean", (string?)quit.Props["exit_reason"]);
        Assert.Equal(300, (int?)quit.Props["uptime_s"]);
    }

    [Fact]
    public void AnIdleShutdownIsNoFault()
    {
        var parser = new RuntimeLogEvents();
        // The idle shutdown and Server exiting close the run cleanly, so the next start line emits
        // no quit event.
        var events = Feed(parser,
            "===== dorvivia-service start",
            "INFO [delayed_exit_thread] All clients disconnected for 5000 milliseconds, shutting down",
            "INFO [ipc_server_main_common] Server exiting",
            "===== dorvivia-service start");
        Assert.Empty(events);
    }
}
