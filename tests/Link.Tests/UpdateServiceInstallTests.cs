/*
 * Runs UpdateService end to end against an UpdateServer on a free loopback port. The server
 * publishes the Installer.exe beside the tests as build UpdateService.Build + 1.
 * LINK_UPDATE_SERVER and LINK_INSTALLER_LOG point the service at the server and at a per-port log
 * file. The test then requires that Check reaches Ready, that Install leads to the log file
 * appearing, and that the save callback receives the new build.
 */
using System.Net;
using System.Net.Sockets;
using Link.Core;
using Stubs;
using Xunit;

namespace Link.Tests;

/// <summary>
/// Install under mono: the update server stand-in offers the installer stand-in, which records that it ran.
/// </summary>
public sealed class UpdateServiceInstallTests
{
    [Fact]
    public async Task InstallRunsTheInstallerAndSavesTheBuild()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped at once so UpdateServer can
        // bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var server = new UpdateServer(port);
        server.Publish(UpdateService.Build + 1, "0.2.1", File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Installer.exe")));
        var log = Path.Combine(Path.GetTempPath(), $"link-installer-{port}.log");
        Environment.SetEnvironmentVariable("LINK_UPDATE_SERVER", server.Address.ToString());
        Environment.SetEnvironmentVariable("LINK_INSTALLER_LOG", log);
        var saved = 0;
        using var updates = new UpdateService(0, build => saved = build);
        await updates.Check();
        Assert.Equal(UpdateState.Ready, updates.State);
        await updates.Install();
        // Waits up to 100 × 100 ms, about ten seconds, for the installer's log file before the
        // assertion below fails.
        for (var wait = 0; wait < 100 && !File.Exists(log); wait++) await Task.Delay(100);
        Assert.True(File.Exists(log), "the installer stand-in did not run");
        Assert.Equal(UpdateService.Build + 1, saved);
        File.Delete(log);
    }
}
