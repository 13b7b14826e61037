using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace LinkCore.Tests.Hosts;

/// <summary>
/// Before any test: the per-user data folders (LinkPaths) go to a fresh temporary folder, and the firmware cloud client is
/// pointed at the local stand-in (DORVIVIA_FW_HOSTS, with keys in DORVIVIA_FW_AK / _SK), on a port free at start.
/// </summary>
static class TestEnvironment
{
    public static string Root { get; } = Directory.CreateTempSubdirectory("linkcore-tests-").FullName;
    public static int FirmwareCloudPort { get; private set; }

    [ModuleInitializer]
    internal static void Init()
    {
        // Made at once: GetFolderPath gives "" for a data folder that does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        FirmwareCloudPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("DORVIVIA_FW_HOSTS", "127.0.0.1:" + FirmwareCloudPort);
        Environment.SetEnvironmentVariable("DORVIVIA_FW_AK", "test-ak");
        Environment.SetEnvironmentVariable("DORVIVIA_FW_SK", "test-sk");
    }

    /// <summary>A new empty folder under the test root.</summary>
    public static string NewDir(string name) => Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8])).FullName;
}
