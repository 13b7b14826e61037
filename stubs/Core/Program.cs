// Stand-in for the network cores that Link bundles in core/ next to Link.exe: Xray (core/xray.exe, which carries
// the VLESS/VMess/Trojan/Shadowsocks connection) and sing-box (core/sing-box.exe, the full-tunnel TUN that hands
// traffic to Xray's local SOCKS inbound). They are engines and are not rebuilt here. Started the way Tunnel starts
// them, `<core> run -c <config.json>`, it reads the config, checks what Tunnel writes into it, prints what it would
// carry, and runs until it is stopped. A config it cannot use ends it with exit code 1 and the reason on stderr.
using System.Web.Script.Serialization;

static class Program
{
    static int Main(string[] args)
    {
        var core = Path.GetFileNameWithoutExtension(typeof(Program).Assembly.Location);
        try
        {
            if (args.Length != 3 || args[0] != "run" || args[1] != "-c") throw new FormatException("usage: " + core + " run -c <config.json>");
            var config = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(args[2])) as Dictionary<string, object> ?? throw new FormatException("the config is no JSON object");
            Console.WriteLine(core + " stand-in: " + (core == "sing-box" ? SingBox(config) : Xray(config)));
        }
        catch (Exception error) when (error is FormatException or ArgumentException or InvalidOperationException or IOException or InvalidCastException)
        {
            Console.Error.WriteLine(core + " stand-in: config rejected: " + error.Message);
            return 1;
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    // Xray: a SOCKS inbound on 127.0.0.1 and a first outbound that reaches the profile's server.
    static string Xray(Dictionary<string, object> config)
    {
        var inbound = List(config, "inbounds").FirstOrDefault(i => Text(i, "protocol") == "socks") ?? throw new FormatException("no socks inbound");
        if (Text(inbound, "listen") != "127.0.0.1") throw new FormatException("the socks inbound must listen on 127.0.0.1");
        var outbound = List(config, "outbounds").FirstOrDefault() ?? throw new FormatException("no outbounds");
        var protocol = Text(outbound, "protocol");
        var settings = Map(outbound, "settings");
        string server, who;
        if (protocol is "vless" or "vmess")
        {
            var next = List(settings, "vnext").Single();
            var user = List(next, "users").Single();
            if (!Guid.TryParse(Text(user, "id"), out _)) throw new FormatException(protocol + " id is not a UUID: " + Text(user, "id"));
            server = Text(next, "address") + ":" + Port(next); who = "id " + Text(user, "id");
        }
        else if (protocol is "trojan" or "shadowsocks")
        {
            var target = List(settings, "servers").Single();
            if (Text(target, "password").Length == 0) throw new FormatException(protocol + " password is empty");
            if (protocol == "shadowsocks" && Text(target, "method").Length == 0) throw new FormatException("shadowsocks method is empty");
            server = Text(target, "address") + ":" + Port(target); who = protocol == "shadowsocks" ? "method " + Text(target, "method") : "password set";
        }
        else throw new FormatException("unsupported outbound protocol: " + protocol);
        if (server.StartsWith(":")) throw new FormatException("server address is empty");
        var stream = outbound.TryGetValue("streamSettings", out var value) ? (Dictionary<string, object>)value : new();
        var network = stream.ContainsKey("network") ? Text(stream, "network") : "tcp";
        var security = stream.ContainsKey("security") ? Text(stream, "security") : "none";
        return $"would carry socks 127.0.0.1:{Port(inbound)} -> {protocol} {server} {who} ({network}, {security})";
    }

    // sing-box: a TUN inbound whose traffic ends, by the route's final outbound, at a SOCKS outbound on 127.0.0.1.
    static string SingBox(Dictionary<string, object> config)
    {
        var tun = List(config, "inbounds").FirstOrDefault(i => Text(i, "type") == "tun") ?? throw new FormatException("no tun inbound");
        var final = Text(Map(config, "route"), "final");
        var socks = List(config, "outbounds").FirstOrDefault(o => Text(o, "tag") == final) ?? throw new FormatException("route.final names no outbound: " + final);
        if (Text(socks, "type") != "socks" || Text(socks, "server") != "127.0.0.1") throw new FormatException("route.final must be a socks outbound on 127.0.0.1");
        return $"would carry tun {Text(tun, "interface_name")} -> socks 127.0.0.1:{Port(socks, "server_port")}";
    }

    static Dictionary<string, object> Map(Dictionary<string, object> map, string key) => map.TryGetValue(key, out var value) && value is Dictionary<string, object> inner ? inner : throw new FormatException("missing object: " + key);
    static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> map, string key) => map.TryGetValue(key, out var value) && value is object[] items ? items.Cast<Dictionary<string, object>>() : throw new FormatException("missing list: " + key);
    static string Text(Dictionary<string, object> map, string key) => map.TryGetValue(key, out var value) && value is string text ? text : throw new FormatException("missing text: " + key);
    static int Port(Dictionary<string, object> map, string key = "port") => map.TryGetValue(key, out var value) && value is int port && port is > 0 and < 65536 ? port : throw new FormatException("bad port: " + key);
}
