/*
 * Feeds service log lines to XrClientLog and checks the events it builds from them. These cover
 * client connects and disconnects, with details from the indented client-info block, and session
 * starts and stops with their active counts. They also cover a refused session start with the
 * warning before it and the GPU errors after it, and how each service process ended, looked up by
 * pid.
 */
using Link.Core.Logs;
using Xunit;

namespace LinkCore.Tests.Logs;

public class XrClientLogTests
{
    /// <summary>
    /// One fixed timestamp is passed with every feed, so event times are known.
    /// </summary>
    static readonly DateTime T0 = new(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Each test gets a fresh log, and all of its lines go in through one Feed call.
    /// </summary>
    static XrClientLog Feed(params string[] lines)
    {
        var log = new XrClientLog();
        log.Feed(lines, T0);
        return log;
    }

    [Fact]
    public void ParsesClientsAndSessions()
    {
        var log = Feed(
            "===== dorvivia-service start pid=4242 =====",
            "INFO [client_connected] Client 3 connected",
            "INFO [ipc_handle_instance_describe_client] Client info:",
            "    id: 3",
            "    application_name: 'Beat Saber'",
            "    pid: 777",
            "INFO [update_session_state_locked] Started native session, 1 active",
            "INFO [update_session_state_locked] Stopped native session, 0 active",
            "INFO [client_disconnected] Client 3 disconnected");

        Assert.Equal([XrClientChange.Connected, XrClientChange.SessionStarted, XrClientChange.SessionStopped, XrClientChange.Disconnected],
            log.Events.Select(e => e.Change));
        var connected = log.Events[0];
        // The connect line holds only the client number. The app name and pid come from the
        // indented block that follows it.
        Assert.Equal((3, "Beat Saber", 777), (connected.ClientId!.Value, connected.AppName, connected.Pid!.Value));
        Assert.Equal(1, log.Events[1].ActiveSessions);
        // The disconnect line names no app, yet its event carries the name recorded at connect.
        // After the disconnect, Connected is empty.
        Assert.Equal("Beat Saber", log.Events[3].AppName);
        Assert.Empty(log.Connected);
    }

    [Fact]
    public void ARefusedSessionCarriesTheComplaintsBeforeIt()
    {
        var log = Feed(
            "WARN [oxr] waiting for the user to accept the old-firmware warning",
            "ERROR [update_session_state_locked] Failed to begin native session (-2)",
            "INFO [x] the glasses are on 'NVIDIA RTX 4070' -- rendering there",
            "ERROR [vk] device does not support required extension VK_KHR_external_memory_win32",
            "ERROR [vk] Failed to create Vulkan device");

        // Only the failure line becomes event 0, and the earlier firmware WARN sets
        // FirmwareWarning on it. The later vk errors form event 1. That event takes the GPU name
        // from the quoted rendering line and the extension named in the unsupported-extension
        // error.
        var failed = log.Events[0].Failure!;
        Assert.Equal(-2, failed.Code);
        Assert.True(failed.FirmwareWarning);
        Assert.False(failed.WindowPath);
        Assert.Equal(2, failed.Evidence.Count);
        Assert.Equal(new XrGpuUnsupported("NVIDIA RTX 4070", "VK_KHR_external_memory_win32"), log.Events[1].Gpu);
    }

    [Fact]
    public void TellsHowEachServiceInstanceEnded()
    {
        var log = Feed(
            "===== dorvivia-service start pid=10 =====",
            "INFO [delayed_exit_thread] All clients disconnected for 1500 milliseconds, shutting down",
            "INFO [ipc_server_main_common] Server exiting",
            "===== dorvivia-service start pid=11 =====",
            "INFO [ipc_server_mainloop_poll] stop requested, exiting",
            "INFO [ipc_server_main_common] Server exiting",
            "===== dorvivia-service start pid=12 =====",
            "INFO [ipc_server_main_common] Server exiting");

        // For pid 10 the idle shutdown after 1500 milliseconds reads as 1 second. Pid 11 ended by
        // a stop request. Pid 12 ended on the generic server exit line alone. Pid 13 never
        // started, so its exit is null.
        Assert.Equal(new ServiceExit("idle", 1), log.ExitOf(10));
        Assert.Equal(new ServiceExit("stop", null), log.ExitOf(11));
        Assert.Equal(new ServiceExit("exit", null), log.ExitOf(12));
        Assert.Null(log.ExitOf(13));
    }
}
