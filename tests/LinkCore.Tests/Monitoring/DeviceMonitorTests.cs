/*
 * Drives DeviceMonitor against a TestDeviceHost with an injected clock. The tests edit the host's
 * USB, display and process lists between Poll calls, then check the snapshot Poll returns and the
 * events raised. Covered cases: a display mode switch versus a display loss, service stop reasons
 * taken from an exit lookup, a short unplug and replug seen only through notifications between
 * polls, app exits worded by the expected exit, and XR client events relayed from XrClientLog.
 */
using System.Diagnostics;
using Link.Core.Hosts;
using Link.Core.Logs;
using Link.Core.Monitoring;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Monitoring;

public class DeviceMonitorTests
{
    static readonly DateTime T0 = new(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Only the width varies. In these tests 1920 reads as 2D and 3840 as 3D.
    /// </summary>
    static DisplayInfo Display(int width) => new(@"\\.\DISPLAY2", "DORVIVIA XR", width, 1200, 60, false, "NVIDIA RTX 4070");

    [Fact]
    public void MonitorsTheGlassesDisplayAndServiceAndRaisesSessionEvents()
    {
        var now = T0;
        var host = new TestDeviceHost();
        host.Usb.Add(TestDeviceHost.LumaUltra());
        host.Displays.Add(Display(1920));
        host.Processes.Add(TestDeviceHost.Service(4242));
        var exits = new Dictionary<int, ServiceExit> { [4242] = new("idle", 5) };
        // The arguments are the host, an app-process source (none here), the clock, and a lookup
        // that turns a vanished service pid into its ServiceExit.
        var monitor = new DeviceMonitor(host, () => null, () => now, pid => exits.GetValueOrDefault(pid));
        var raised = new List<string>();
        monitor.EventRaised += e => raised.Add(e.Code);

        var first = monitor.Poll();
        Assert.Equal((true, "DORVIVIA Luma Ultra", "WinUSB", "2D", 60, 4242), (first.GlassesUsbPresent, first.GlassesModel, first.GlassesDriver, first.DisplayMode, first.DisplayHz, first.ServicePid));

        // The display drops out and comes back in 3D: a mode switch, not a loss.
        host.Displays.Clear(); now = now.AddSeconds(1); monitor.Poll();
        // A display absent for one poll is held as pending rather than reported.
        Assert.True(monitor.HasPendingDisplayLoss);
        // The display went at T0+1 and returns at T0+5. That turns the pending loss into
        // modeChanged with seconds "4".
        host.Displays.Add(Display(3840)); now = now.AddSeconds(4); monitor.Poll();

        host.Processes.Clear(); now = now.AddSeconds(1); monitor.Poll();
        host.Usb.Clear(); now = now.AddSeconds(1); monitor.Poll();

        // The first event marks the start. Emptying the process list then gives service.stopped,
        // and emptying the USB list gives usb.unplugged.
        Assert.Equal(["monitor.started", "glasses.display.modeChanged", "service.stopped", "glasses.usb.unplugged"], raised);
        var modeSwitch = monitor.Events[1];
        Assert.False(modeSwitch.IsProblem);
        Assert.Equal(("2D", "3D", "4"), (modeSwitch.Data!["fromMode"], modeSwitch.Data["toMode"], modeSwitch.Data["seconds"]));
        // The reason and idle seconds come from the exit lookup for pid 4242, entry ("idle", 5).
        Assert.Equal(("idle", "5"), (monitor.Events[2].Data!["reason"], monitor.Events[2].Data!["idleSeconds"]));
        Assert.True(monitor.Events[3].IsProblem);
    }

    [Fact]
    public void ADisplayThatStaysAwayIsALossAtTheTimeItWent()
    {
        var now = T0;
        var host = new TestDeviceHost();
        host.Usb.Add(TestDeviceHost.LumaUltra());
        host.Displays.Add(Display(1920));
        var monitor = new DeviceMonitor(host, () => null, () => now);
        monitor.Poll();
        host.Displays.Clear(); now = now.AddSeconds(1); monitor.Poll();
        // By T0+13 the display has stayed away long enough to be reported as a loss.
        now = now.AddSeconds(12); monitor.Poll();

        var lost = monitor.Events[^1];
        Assert.Equal(("glasses.display.lost", true), (lost.Code, lost.IsProblem));
        // The loss is stamped at T0+1, when the display went, not at the poll that reported it.
        Assert.Equal(new DateTimeOffset(T0.AddSeconds(1)).ToUnixTimeMilliseconds(), lost.EpochMs);
        // The code agrees with what EventCodes.Infer gives for the event's kind and problem flag.
        Assert.Equal(EventCodes.Infer(lost.Kind, lost.IsProblem), lost.Code);
    }

    [Fact]
    public void AUsbBlipBetweenPollsIsReportedFromTheNotifications()
    {
        var now = T0;
        var host = new TestDeviceHost();
        host.Usb.Add(TestDeviceHost.LumaUltra());
        var monitor = new DeviceMonitor(host, () => null, () => now);
        monitor.Poll();
        // These notifications fall between the two polls, which alone would see no change. The
        // glasses go out at 1 s and return at 1.5 s. The unplug with other ids raises nothing.
        monitor.UsbChanged(new UsbChange(0x35CA, 0x1101, false, T0.AddSeconds(1)));
        monitor.UsbChanged(new UsbChange(0x35CA, 0x1101, true, T0.AddSeconds(1.5)));
        monitor.UsbChanged(new UsbChange(0x046D, 0xC52B, false, T0.AddSeconds(1)));
        now = now.AddSeconds(2); monitor.Poll();

        Assert.Equal(["monitor.started", "glasses.usb.unplugged", "glasses.usb.replugged"], monitor.Events.Select(e => e.Code));
        // "0.5" is the gap between the unplug at 1 s and the replug at 1.5 s.
        Assert.Equal("0.5", monitor.Events[1].Data!["seconds"]);
    }

    [Theory]
    [InlineData(AppExitExpectation.None, "app.crashed", true)]
    [InlineData(AppExitExpectation.Final, "app.closed", false)]
    [InlineData(AppExitExpectation.Restart, "app.closed", false)]
    public void AnAppsExitIsWordedByWhatWasExpected(AppExitExpectation expected, string code, bool problem)
    {
        // Starts a real shell process that exits with code 3 after 0.3 s, so sh must be on the
        // path.
        using var process = Process.Start(new ProcessStartInfo("sh", ["-c", "sleep 0.3; exit 3"]))!;
        var app = new AppProcess(process, "Demo", IsBenchmark: false);
        // ExpectAppExit decides the wording. None makes the exit app.crashed and a problem, while
        // Final or Restart make it app.closed.
        var monitor = new DeviceMonitor(new TestDeviceHost(), () => app) { ExpectAppExit = expected };
        // The first Poll sees the app running. After WaitForExit, the second Poll reads exit code
        // 3 and raises the exit event.
        Assert.True(monitor.Poll().AppAlive);
        process.WaitForExit();
        var snap = monitor.Poll();

        Assert.Equal(3, snap.AppExitCode);
        var exit = monitor.Events[^1];
        Assert.Equal((code, problem, "Demo"), (exit.Code, exit.IsProblem, exit.Data!["app"]));
    }

    [Fact]
    public void RaisesTheXrClientsChangesFromTheServiceLog()
    {
        var monitor = new DeviceMonitor(new TestDeviceHost(), () => null);
        var log = new XrClientLog();
        // XrClientEvents.Raise turns each Changed event of the log into a monitor event.
        log.Changed += e => XrClientEvents.Raise(monitor, e);
        log.Feed([
            "INFO [STATE_LOG] app connected: 'Beat Saber' pid 777 (client 3)",
            "ERROR [compositor] the app's window does not declare a head-mounted display",
            "ERROR [update_session_state_locked] Failed to begin native session (-7)",
            "ERROR [vk] Failed to create Vulkan device"]);

        // The single-line STATE_LOG connect form supplies pid 777 and client 3. The window error
        // before the failure sets windowPath "true" on xr.session.failed.
        Assert.Equal(["xr.client.connected", "xr.session.failed", "runtime.gpuUnsupported"], monitor.Events.Select(e => e.Code));
        Assert.Equal(("777", "3"), (monitor.Events[0].Data!["pid"], monitor.Events[0].Data!["client"]));
        Assert.Equal(("true", "-7"), (monitor.Events[1].Data!["windowPath"], monitor.Events[1].Data!["code"]));
        // The Vulkan error becomes runtime.gpuUnsupported, a problem event with no data, because
        // no GPU or extension line was fed.
        Assert.Null(monitor.Events[2].Data);
        Assert.True(monitor.Events[2].IsProblem);
    }
}
