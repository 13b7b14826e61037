/*
 * Feeds runtime log lines one at a time into RuntimeLogState.Step, each stamped with the same
 * moment T0, and checks the health flags and client maps it builds. The tests cover a normal run,
 * a second start banner whose instance then reports it cannot continue, and an idle-exit line that
 * ends the run until the next start banner.
 */
using Xunit;
using Link.Core.Health;

namespace LinkCore.Tests.Health;

public class RuntimeLogStateTests
{
    static readonly DateTime T0 = new(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a fresh state and replays the lines in order. Every line gets T0, so these tests
    /// check only what the line text drives, not timing.
    /// </summary>
    static RuntimeLogState Read(params string[] lines)
    {
        var state = new RuntimeLogState();
        foreach (var line in lines) state.Step(line, T0);
        return state;
    }

    [Fact]
    public void ReadsARunIntoHealthState()
    {
        var s = Read(
            "===== dorvivia-service start 2026-12-14 12:00:00.000 pid=4242 =====",
            "INFO [glasses_sdk] attached: pid=0x1101",
            "INFO [client_connected] Client 3 connected",
            "    application_name: 'Beat Saber'",
            "    pid: 777",
            "INFO [wish_arbitration] wish arbitration (session started): foreground=3");

        Assert.True(s.Run);
        Assert.True(s.Attached);
        Assert.True(s.Session);
        Assert.Equal("Beat Saber", s.Clients[3]);
        Assert.Equal(777, s.ClientPids[3]);
        Assert.Equal(3, s.Foreground);
    }

    [Fact]
    public void ADuplicateInstanceKeepsTheRunningInstancesState()
    {
        var s = Read(
            "===== dorvivia-service start 2026-12-14 12:00:00.000 pid=1 =====",
            "INFO [glasses_sdk] attached: pid=0x1101",
            "===== dorvivia-service start 2026-12-14 12:00:05.000 pid=2 =====",
            "ERROR [ipc] This service instance cannot continue");

        // Attached survives the second banner because that instance logs that it cannot continue.
        // Runs still counts both banners, giving 2.
        Assert.True(s.Attached);
        Assert.Equal(2, s.Runs);
    }

    [Fact]
    public void AnIdleExitEndsTheRunUntilTheNextStart()
    {
        var s = Read(
            "===== dorvivia-service start 2026-12-14 12:00:00.000 pid=1 =====",
            "INFO [delayed_exit_thread] All clients disconnected for 5000 milliseconds, shutting down",
            "INFO [glasses_sdk] attached: pid=0x1101");
        // After the idle-exit line, a later attach line no longer sets Attached.
        Assert.True(s.IdleExit);
        Assert.False(s.Attached);

        s.Step("===== dorvivia-service start 2026-12-14 12:01:00.000 pid=2 =====", T0);
        Assert.False(s.IdleExit);
        Assert.True(s.Run);
    }
}
