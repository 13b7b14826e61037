using Link.Core;
using Link.Core.Benchmark;
using Link.Core.Runtime;
using LinkCore.Tests.Hosts;

namespace LinkCore.Tests.Benchmark;

/// <summary>What a session test hands the library: a host, settings naming the benchmark stand-in, and a runtime.</summary>
static class SessionFixture
{
    public static string BenchmarkStub => Path.Combine(AppContext.BaseDirectory, "benchmark-stub", "Device Benchmark");

    public static RuntimeInfo Runtime { get; } = new(Path.Combine(TestEnvironment.Root, "openxr_dorvivia.json"), null, RuntimeVendor.Dorvivia, "DORVIVIA OpenXR Runtime", "1.0", true, true);

    public static (TestDeviceHost Host, LinkSettings Settings, string Reports) Make()
    {
        var port = FreePort();
        var reports = TestEnvironment.NewDir("reports");
        var host = new TestDeviceHost();
        host.Usb.Add(TestDeviceHost.LumaUltra());
        host.StartEnvironment["BENCHMARK_PORT"] = port.ToString();
        // A rung lasts as long as the session's status period (one ~1 s tick): a shorter auto run can begin and end
        // between two polls, and the session, never seeing mode=Auto, waits for a run it missed.
        host.StartEnvironment["BENCHMARK_STEP_MS"] = "1000";
        host.StartEnvironment["BENCHMARK_REPORTS"] = reports;
        var settings = new LinkSettings { BenchmarkPort = port, InstallId = "install-1" };
        OfficialApps.SetOverride(settings, OfficialApps.Benchmark.Id, BenchmarkStub);
        return (host, settings, reports);
    }

    public static int FreePort()
    {
        using var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        return ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>Appends lines to the runtime service log the library tails.</summary>
    public static void ServiceLog(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LinkPaths.ServiceLog)!);
        File.AppendAllLines(LinkPaths.ServiceLog, lines);
    }
}
