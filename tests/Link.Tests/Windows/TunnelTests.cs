/*
 * Drives Tunnel against the core executables it starts and finds them through /proc. xUnit builds
 * a fresh instance per test: a new Tunnel whose Changed texts collect in states, and an
 * HttpListener named in LINK_TUNNEL_CHECK. The tests connect, reconnect, stop, kill a core,
 * cancel, and aim the check at a closed port. They then read the running cores and their config
 * files to see what Tunnel started and that nothing is left.
 */
using System.Net;
using System.Net.Sockets;
using Link.Core;
using Link.Windows;
using Xunit;

namespace Link.Tests.Windows;

/// <summary>
/// Tunnel against the stand-in cores that the build puts in core/ beside the tests; the full-tunnel
/// check goes to a listener on 127.0.0.1 through LINK_TUNNEL_CHECK.
/// </summary>
public sealed class TunnelTests : IDisposable
{
    const string Id = "6f1c2b9e-4d3a-4f5e-9a8b-7c6d5e4f3a21";
    static readonly Profile First = Profiles.Parse($"vless://{Id}@first.example:8443?security=reality&sni=www.example.com&pbk=key&sid=ab&type=tcp&flow=xtls-rprx-vision#First")[0];
    static readonly Profile Second = Profiles.Parse("trojan://secret@second.example:443?security=tls&type=ws&path=%2Fws#Second")[0];
    readonly HttpListener check = new();
    readonly Tunnel tunnel = new();
    readonly List<string> states = [];

    public TunnelTests()
    {
        var port = FreePort();
        check.Prefixes.Add($"http://127.0.0.1:{port}/"); check.Start();
        // Answers every request with 204 whatever its method or path, so the check passes until a
        // test points LINK_TUNNEL_CHECK elsewhere.
        _ = Task.Run(async () => { while (check.IsListening) { var context = await check.GetContextAsync(); context.Response.StatusCode = 204; context.Response.Close(); } });
        Environment.SetEnvironmentVariable("LINK_TUNNEL_CHECK", $"http://127.0.0.1:{port}/generate_204");
        // Each state text is appended, so states.Last() is the most recent one Tunnel raised.
        tunnel.Changed += states.Add;
    }

    /// <summary>
    /// Stop is waited on before Dispose so no core started by this test stays running.
    /// </summary>
    public void Dispose() { tunnel.Stop().Wait(); tunnel.Dispose(); check.Close(); }

    [Fact]
    public async Task Connect_starts_both_cores_with_a_config_from_the_profile()
    {
        await tunnel.Connect(First);
        Assert.Equal(First.Id, tunnel.ActiveId);
        Assert.Equal("Подключено", states.Last());
        var running = Cores();
        Assert.Equal(2, running.Length);
        var xray = File.ReadAllText(Config(running.Single(c => c.Contains("xray.exe"))));
        Assert.Contains("\"address\":\"first.example\",\"port\":8443", xray);
        Assert.Contains($"\"id\":\"{Id}\"", xray);
        Assert.Contains("\"realitySettings\":{\"serverName\":\"www.example.com\"", xray);
        Assert.Contains("\"type\":\"tun\"", File.ReadAllText(Config(running.Single(c => c.Contains("sing-box.exe")))));
    }

    [Fact]
    public async Task Stop_ends_the_cores_and_removes_the_session()
    {
        await tunnel.Connect(First);
        var folder = Path.GetDirectoryName(Config(Cores()[0]))!;
        await tunnel.Stop();
        Assert.Null(tunnel.ActiveId);
        Assert.Empty(Cores());
        Assert.False(Directory.Exists(folder));
        Assert.Equal("Отключено", states.Last());
    }

    [Fact]
    public async Task Connect_while_up_replaces_the_tunnel()
    {
        await tunnel.Connect(First);
        await tunnel.Connect(Second);
        Assert.Equal(Second.Id, tunnel.ActiveId);
        var running = Cores();
        Assert.Equal(2, running.Length);
        var xray = File.ReadAllText(Config(running.Single(c => c.Contains("xray.exe"))));
        Assert.Contains("\"protocol\":\"trojan\"", xray);
        Assert.Contains("\"password\":\"secret\"", xray);
        Assert.Contains("\"wsSettings\":{\"path\":\"/ws\"", xray);
    }

    [Fact]
    public async Task A_core_that_rejects_the_config_fails_the_connect()
    {
        // The stand-in, like the engine, refuses a VLESS id that is no UUID.
        var profile = Profiles.Parse($"vless://{Id}@first.example:443#Bad")[0];
        // The id is changed after parsing, so the profile reaches xray.exe with a value it
        // refuses. The connect must then throw an IOException naming the core and exit code 1, and
        // leave no core behind.
        profile.Parameters["id"] = "not-a-uuid";
        var error = await Assert.ThrowsAsync<IOException>(() => tunnel.Connect(profile));
        Assert.Contains("xray.exe не приняло профиль (код 1)", error.Message);
        Assert.Null(tunnel.ActiveId);
        Assert.Empty(Cores());
    }

    [Fact]
    public async Task A_core_that_quits_while_up_takes_the_tunnel_down()
    {
        await tunnel.Connect(First);
        var xray = Cores().Single(c => c.Contains("xray.exe"));
        // A Cores entry begins with the pid ("pid:command line"), so the text before the first
        // colon is the process to kill.
        System.Diagnostics.Process.GetProcessById(int.Parse(xray.Split(':')[0])).Kill();
        // Polls up to 50 × 100 ms, about five seconds, for Tunnel to notice the exit and clear
        // ActiveId.
        for (var wait = 0; wait < 50 && tunnel.ActiveId != null; wait++) await Task.Delay(100);
        Assert.Null(tunnel.ActiveId);
        Assert.Equal("VPN отключился: ядро xray.exe остановилось", states.Last());
    }

    [Fact]
    public async Task Cancel_aborts_a_connect_whose_check_gets_no_answer()
    {
        // The port FreePort returns has nothing listening, so the check gets no 204. After 1.5 s,
        // Cancel must end the pending connect with an OperationCanceledException and leave no core
        // running.
        Environment.SetEnvironmentVariable("LINK_TUNNEL_CHECK", $"http://127.0.0.1:{FreePort()}/generate_204");
        var connect = tunnel.Connect(First);
        await Task.Delay(1500);
        tunnel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => connect);
        Assert.Null(tunnel.ActiveId);
        Assert.Empty(Cores());
    }

    [Fact]
    public async Task A_check_that_never_answers_fails_after_ten_tries()
    {
        Environment.SetEnvironmentVariable("LINK_TUNNEL_CHECK", $"http://127.0.0.1:{FreePort()}/generate_204");
        var error = await Assert.ThrowsAsync<IOException>(() => tunnel.Connect(First));
        Assert.StartsWith("Трафик не проходит через VPN", error.Message);
        Assert.Empty(Cores());
    }

    [Fact]
    public async Task AmneziaWG_writes_its_session_and_ends_in_the_service_error_here()
    {
        var profile = Profiles.Parse("[Interface]\nPrivateKey = yAup8SN+mJEFao15oed8vzBId+xv2aVTQvLJtJ7mBbs=\nAddress = 10.8.0.2/32\nJc = 4\nJmin = 40\nJmax = 70\n\n[Peer]\nPublicKey = xTIBA5rboUvnH4htodjb6e697QjLERt1NAB4mZqp8Dg=\nAllowedIPs = 0.0.0.0/0\nEndpoint = awg.example:51820\n")[0];
        // The session folders are listed before and after, so the failed connect must leave
        // Vault.ServiceRoot as it found it.
        var before = Sessions();
        var error = await Assert.ThrowsAsync<IOException>(() => tunnel.Connect(profile));
        Assert.Equal("Ядро AmneziaWG отсутствует. Установите полный пакет Link 0.2.0 или новее.", error.Message);
        Assert.Null(tunnel.ActiveId);
        Assert.Equal(before, Sessions());
    }

    /// <summary>"pid:command line" of each core this test run started that still runs with a config under Vault.ServiceRoot.</summary>
    static string[] Cores() => Directory.GetDirectories("/proc").Select(d => { try { return File.ReadAllText(d + "/status").Contains($"\nPPid:\t{Self}\n") ? Path.GetFileName(d) + ":" + File.ReadAllText(d + "/cmdline").Replace('\0', ' ') : ""; } catch (Exception) { return ""; } })
        .Where(c => c.Contains(" run -c " + Vault.ServiceRoot)).ToArray();
    /// <summary>
    /// Cores keeps only processes whose /proc status gives this process as parent (PPid), so other
    /// processes are ignored. An entry that cannot be read yields "" and is dropped by the " run -c
    /// " filter.
    /// </summary>
    static readonly int Self = System.Diagnostics.Process.GetCurrentProcess().Id;
    static string[] Sessions() => Directory.Exists(Vault.ServiceRoot) ? Directory.GetDirectories(Vault.ServiceRoot, "session-*") : [];
    /// <summary>
    /// Takes what follows " run -c " (8 characters). For "42:/c/xray.exe run -c /s/config.json " it
    /// gives "/s/config.json".
    /// </summary>
    static string Config(string core) => core.Substring(core.IndexOf(" run -c ") + 8).Trim();
    static int FreePort() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }
}
