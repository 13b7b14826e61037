using System.Net;
using System.Net.Sockets;
using System.Text;
using Link.Core;
using Stubs;
using Xunit;

namespace LinkCore.Tests;

/// <summary>
/// UpdateService against the update server stand-in.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer stand-in bytes");
    readonly UpdateServer server = new(FreePort());
    readonly List<UpdateState> states = [];

    public UpdateServiceTests() => Environment.SetEnvironmentVariable("LINK_UPDATE_SERVER", server.Address.ToString());
    public void Dispose() => server.Dispose();

    static int FreePort() { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); var port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); return port; }

    UpdateService Service(int highest = 0)
    {
        // Without a context Changed fires at once, so every state is recorded in order.
        SynchronizationContext.SetSynchronizationContext(null);
        var service = new UpdateService(highest, _ => { });
        service.Changed += () => { if (states.LastOrDefault() != service.State) states.Add(service.State); };
        return service;
    }

    [Fact]
    public async Task CheckWithoutNewerBuildIsCurrent()
    {
        server.Publish(UpdateService.Build, "0.2.0", Installer);
        using var updates = Service();
        await updates.Check();
        Assert.Equal([UpdateState.Checking, UpdateState.Current], states);
        Assert.NotEmpty(updates.Message);
    }

    [Fact]
    public async Task CheckDownloadsAndVerifiesANewerBuild()
    {
        server.Publish(UpdateService.Build + 1, "0.2.1", Installer);
        using var updates = Service();
        await updates.Check();
        Assert.Equal([UpdateState.Checking, UpdateState.Downloading, UpdateState.Ready], states);
        Assert.Equal(100, updates.Progress);
    }

    [Fact]
    public async Task TamperedInstallerIsAnErrorAndNeverRuns()
    {
        server.Publish(UpdateService.Build + 1, "0.2.1", Installer);
        server.Files["updates/Link-setup.exe"] = [.. Installer.Take(Installer.Length - 1), (byte)'!'];
        using var updates = Service();
        await updates.Check();
        Assert.Equal(UpdateState.Error, updates.State);
        Assert.Contains("SHA-256", updates.Message);
        await Assert.ThrowsAsync<IOException>(updates.Install);
    }

    [Fact]
    public async Task BuildNotAboveHighestAcceptedIsCurrent()
    {
        server.Publish(UpdateService.Build + 1, "0.2.1", Installer);
        using var updates = Service(highest: UpdateService.Build + 1);
        await updates.Check();
        Assert.Equal(UpdateState.Current, updates.State);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(-1)]
    public async Task SizeOtherThanSignedIsAnError(int change)
    {
        server.Publish(UpdateService.Build + 1, "0.2.1", Installer);
        server.Sign(Encoding.UTF8.GetString(server.Files["updates/windows.json"]).Replace($"\"size\":{Installer.Length}", $"\"size\":{Installer.Length + change}"));
        using var updates = Service();
        await updates.Check();
        Assert.Equal(UpdateState.Error, updates.State);
        Assert.Contains("Размер", updates.Message);
    }

    [Fact]
    public async Task ManifestChangedAfterSigningIsAnError()
    {
        server.Publish(UpdateService.Build + 1, "0.2.1", Installer);
        server.Files["updates/windows.json"] = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(server.Files["updates/windows.json"]).Replace("0.2.1", "0.2.2"));
        using var updates = Service();
        await updates.Check();
        Assert.Equal([UpdateState.Checking, UpdateState.Error], states);
        Assert.Contains("Подпись", updates.Message);
    }
}
