using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Link.Core;

namespace Link.Windows;

/// <summary>
/// Carries one profile at a time: Xray with a sing-box TUN in front for vless / vmess / trojan /
/// shadowsocks, or the AmneziaWG service for wireguard / amneziawg. Each connect gets its own
/// session folder under Vault.ServiceRoot for its config, removed again on Stop.
/// </summary>
sealed class Tunnel : IDisposable
{
    /// <summary>
    /// The full-tunnel check named in the help text; LINK_TUNNEL_CHECK points it elsewhere (runs and
    /// tests use a listener on 127.0.0.1).
    /// </summary>
    static string CheckUrl => Environment.GetEnvironmentVariable("LINK_TUNNEL_CHECK") ?? "http://cp.cloudflare.com/generate_204";
    readonly List<Process> cores = [];
    AmneziaService? service;
    string? session;
    CancellationTokenSource cancel = new();
    /// <summary>Status text for each state; raised off the UI thread when a core quits by itself.</summary>
    public event Action<string>? Changed;
    /// <summary>The connected profile's Id, null while no tunnel is up.</summary>
    public string? ActiveId { get; private set; }

    public async Task Connect(Profile profile)
    {
        await Stop();
        cancel = new CancellationTokenSource();
        var token = cancel.Token;
        Changed?.Invoke("Подключение…");
        session = Path.Combine(Vault.ServiceRoot, "session-" + Guid.NewGuid().ToString("N")); Vault.ServiceDirectory(session);
        try
        {
            if (profile.Protocol is "wireguard" or "amneziawg")
            {
                var config = Path.Combine(session, "amnezia.conf");
                File.WriteAllText(config, AmneziaConfig.Parse(profile.Config!).Text);
                service = new AmneziaService();
                await service.Start(config, token);
            }
            else
            {
                // Xray listens for SOCKS on a free local port; sing-box's TUN hands all traffic to it.
                var port = FreePort();
                File.WriteAllText(Path.Combine(session, "xray.json"), JsonSerializer.Serialize(XrayConfig(profile, port)));
                File.WriteAllText(Path.Combine(session, "sing-box.json"), JsonSerializer.Serialize(SingBoxConfig(port)));
                Start("xray.exe", "xray.json"); Start("sing-box.exe", "sing-box.json");
                Changed?.Invoke("Проверка туннеля…");
                await Check(token);
            }
            ActiveId = profile.Id;
            Changed?.Invoke("Подключено");
        }
        catch { await Stop(); throw; }
    }

    public void Cancel() => cancel.Cancel();

    /// <summary>
    /// Ends the cores or the service and removes the session folder. Throws IOException when the
    /// AmneziaWG service did not stop.
    /// </summary>
    public async Task Stop()
    {
        if (cores.Count == 0 && service == null && session == null) return;
        var running = cores.ToArray(); cores.Clear();
        var stopping = service; service = null;
        var folder = session; session = null;
        ActiveId = null;
        foreach (var core in running) try { core.Kill(); } catch (InvalidOperationException) { }
        await Task.Run(() => { foreach (var core in running) { core.WaitForExit(5000); core.Dispose(); } stopping?.Dispose(); });
        try { if (folder != null) Directory.Delete(folder, true); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        Changed?.Invoke("Отключено");
        if (stopping is { StopCompleted: false }) throw new IOException("Служба AmneziaWG не остановилась. Если сеть не работает, перезагрузите Windows.");
    }

    public void Dispose() => cancel.Dispose();

    void Start(string name, string config)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "core", name);
        if (!File.Exists(path)) throw new IOException($"Ядро {name} отсутствует. Установите полный пакет Link 0.2.0 или новее.");
        var core = new Process { StartInfo = new ProcessStartInfo(path, $"run -c \"{Path.Combine(session!, config)}\"") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = session! }, EnableRaisingEvents = true };
        // A core that quits while the tunnel is up takes the tunnel down; Stop removes its cores
        // from the list first, so its own kills are not reported.
        core.Exited += (_, _) => { if (cores.Contains(core) && ActiveId != null) { ActiveId = null; Changed?.Invoke("VPN отключился: ядро " + name + " остановилось"); } };
        core.Start();
        cores.Add(core);
    }

    /// <summary>
    /// Gives the TUN up to 10 s: once a second, a core that has quit fails the connect, and a
    /// successful answer from the check address completes it.
    /// </summary>
    async Task Check(CancellationToken token)
    {
        using var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(5) };
        for (var attempt = 1; ; attempt++)
        {
            await Task.Delay(1000, token);
            if (cores.FirstOrDefault(c => c.HasExited) is { } quit) throw new IOException($"Ядро {Path.GetFileName(quit.StartInfo.FileName)} не приняло профиль (код {quit.ExitCode}). Повторно импортируйте профиль.");
            try { using var response = await client.GetAsync(CheckUrl, token); if (response.IsSuccessStatusCode) return; }
            catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException && !token.IsCancellationRequested) { }
            if (attempt == 10) throw new IOException("Трафик не проходит через VPN: проверка полного туннеля не прошла. Проверьте профиль и отключите другие VPN.");
        }
    }

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    /// <summary>
    /// The Xray config: a SOCKS inbound on 127.0.0.1 and the profile's server as the first
    /// outbound, built from the share-link parameters that Profiles.Parse keeps.
    /// </summary>
    static object XrayConfig(Profile profile, int port)
    {
        string Get(string key, string fallback = "") => profile.Parameters.TryGetValue(key, out var value) && value.Length > 0 ? value : fallback;
        object settings = profile.Protocol switch
        {
            "vless" => new { vnext = new[] { new { address = profile.Host, port = profile.Port, users = new[] { new { id = Get("id"), encryption = Get("encryption", "none"), flow = Get("flow") } } } } },
            "vmess" => new { vnext = new[] { new { address = profile.Host, port = profile.Port, users = new[] { new { id = Get("id"), alterId = int.Parse(Get("alterId", "0")), security = Get("encryption", "auto") } } } } },
            "trojan" => new { servers = new[] { new { address = profile.Host, port = profile.Port, password = Get("password") } } },
            "shadowsocks" => new { servers = new[] { new { address = profile.Host, port = profile.Port, method = Get("method"), password = Get("password") } } },
            _ => throw new FormatException($"Протокол {profile.Protocol} пока не поддерживается в Windows.")
        };
        var network = profile.Transport.Length == 0 ? "tcp" : profile.Transport;
        var stream = new Dictionary<string, object> { ["network"] = network, ["security"] = Get("security", "none") };
        var alpn = Get("alpn").Split([','], StringSplitOptions.RemoveEmptyEntries);
        if (Get("security") == "tls") stream["tlsSettings"] = new { serverName = Get("sni", profile.Host), fingerprint = Get("fp", "chrome"), alpn, allowInsecure = Get("allowInsecure") == "1" };
        if (Get("security") == "reality") stream["realitySettings"] = new { serverName = Get("sni"), fingerprint = Get("fp", "chrome"), publicKey = Get("pbk"), shortId = Get("sid"), spiderX = Get("spx") };
        if (network is "ws" or "httpupgrade" or "xhttp") stream[network + "Settings"] = new { path = Get("path", "/"), host = Get("host"), mode = Get("mode", "auto") };
        if (network == "grpc") stream["grpcSettings"] = new { serviceName = Get("serviceName"), authority = Get("authority"), multiMode = Get("mode") == "multi" };
        if (network == "kcp") stream["kcpSettings"] = new { header = new { type = Get("headerType", "none") }, seed = Get("seed") };
        return new
        {
            log = new { loglevel = "warning" },
            inbounds = new[] { new { tag = "socks", listen = "127.0.0.1", port, protocol = "socks", settings = new { udp = true } } },
            outbounds = new object[] { new { tag = "proxy", protocol = profile.Protocol, settings, streamSettings = stream }, new { tag = "direct", protocol = "freedom" } }
        };
    }

    /// <summary>
    /// The sing-box config: a TUN that routes all traffic to Xray's SOCKS port, with DNS to
    /// Cloudflare through the VPN; Xray's own connection to the server bypasses the TUN.
    /// </summary>
    static object SingBoxConfig(int port) => new
    {
        log = new { level = "warn" },
        dns = new { servers = new[] { new { type = "udp", tag = "cloudflare", server = "1.1.1.1", detour = "proxy" } } },
        inbounds = new[] { new { type = "tun", tag = "tun", interface_name = "Link", address = new[] { "172.19.0.1/30" }, auto_route = true, strict_route = true } },
        outbounds = new object[] { new { type = "socks", tag = "proxy", server = "127.0.0.1", server_port = port }, new { type = "direct", tag = "direct" } },
        route = new { rules = new object[] { new { action = "sniff" }, new { protocol = "dns", action = "hijack-dns" }, new { process_name = new[] { "xray.exe" }, outbound = "direct" } }, final = "proxy", auto_detect_interface = true }
    };
}
