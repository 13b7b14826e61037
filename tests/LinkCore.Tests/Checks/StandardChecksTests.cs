/*
 * Runs the standard diagnostic checks against a simulated machine that Machine builds: one pair of
 * glasses on USB, a matching display, a running service process, and settings whose benchmark app
 * path is overridden. Each test calls Machine afresh, so state such as the host's killed-process
 * list or the lent flag is not shared between tests. Checks are run either together through
 * CheckRunner, which reports each check to a progress callback, or one by one by id.
 */
using Link.Core;
using Link.Core.Benchmark;
using Link.Core.Checks;
using Link.Core.Hosts;
using LinkCore.Tests.Benchmark;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Checks;

public sealed class StandardChecksTests
{
    /// <summary>
    /// The host is returned next to the context so tests can read what fixes did to it, such as
    /// host.Killed. RuntimeClients is set to return an empty list.
    /// </summary>
    static (TestDeviceHost Host, CheckContext Context) Machine()
    {
        var host = new TestDeviceHost();
        host.Usb.Add(TestDeviceHost.LumaUltra());
        host.Displays.Add(new DisplayInfo(@"\\.\DISPLAY2", "DORVIVIA Luma", 3840, 1200, 60, false, "GPU A"));
        host.Processes.Add(TestDeviceHost.Service(4242));
        // The benchmark port comes from SessionFixture.FreePort rather than a fixed number. With
        // this setting the port.command check is expected to Pass.
        var settings = new LinkSettings { BenchmarkPort = SessionFixture.FreePort() };
        OfficialApps.SetOverride(settings, OfficialApps.Benchmark.Id, SessionFixture.BenchmarkStub);
        return (host, new CheckContext(host, settings) { RuntimeClients = () => [] });
    }

    [Fact]
    public async Task RunsTheStandardChecksInOrder()
    {
        var (_, context) = Machine();
        var seen = new List<string>();

        var results = await new CheckRunner(StandardChecks.Create()).RunAllAsync(context, (check, _) => seen.Add(check.Id), CancellationToken.None);

        // The ids are collected by the progress callback, so this asserts the order in which
        // RunAllAsync visits the checks. The status list below is read back from the id-keyed
        // results in that same order.
        Assert.Equal(["glasses.usb", "glasses.display", "service.stale", "runtime.default", "xr.apps", "log.writable", "port.command", "benchmark.installed", "power"], seen);
        Assert.Equal(
            [CheckStatus.Pass, CheckStatus.Pass, CheckStatus.Warn, CheckStatus.Info, CheckStatus.Pass, CheckStatus.Pass, CheckStatus.Pass, CheckStatus.Warn, CheckStatus.Pass],
            seen.Select(id => results[id].Status));
        // AllClear holds even with two Warn results and one Info result. The Fail in
        // AMissingBenchmarkBlocks is what turns it false.
        Assert.True(CheckRunner.AllClear(results));
    }

    [Fact]
    public async Task FixesRunTheirRepairAndCheckAgain()
    {
        var (host, context) = Machine();
        // Both delegates capture the same local. TakeGlassesBackAsync sets it to false, so the
        // re-run inside FixAsync sees GlassesLent return false, and the status goes from Fail to
        // Pass.
        var lent = true;
        context.GlassesLent = () => lent;
        context.TakeGlassesBackAsync = _ => { lent = false; return Task.FromResult(true); };
        var checks = StandardChecks.Create().ToDictionary(c => c.Id);

        Assert.Equal(CheckStatus.Fail, (await checks["glasses.usb"].RunAsync(context, default)).Status);
        Assert.Equal(CheckStatus.Pass, (await checks["glasses.usb"].FixAsync(context, default)).Status);
        Assert.Equal(CheckStatus.Pass, (await checks["service.stale"].FixAsync(context, default)).Status);
        // The stale-service fix killed the process with id 4242 that Machine added, and only that
        // one.
        Assert.Equal([4242], host.Killed);
        // Besides being an ICheck, benchmark.installed implements ISettingsFix and names the
        // "programs" settings section.
        Assert.Equal("programs", ((ISettingsFix)checks["benchmark.installed"]).SettingsSection);
    }

    [Fact]
    public async Task AMissingBenchmarkBlocks()
    {
        var (_, context) = Machine();
        // Setting the override back to null leaves no benchmark path, so benchmark.installed fails
        // and AllClear turns false. RunAllAsync is also given a null progress callback here.
        OfficialApps.SetOverride(context.Settings, OfficialApps.Benchmark.Id, null);
        var results = await new CheckRunner([new BenchmarkInstalledCheck(), new PowerCheck()]).RunAllAsync(context, null, CancellationToken.None);
        Assert.Equal(CheckStatus.Fail, results["benchmark.installed"].Status);
        Assert.False(CheckRunner.AllClear(results));
    }
}
