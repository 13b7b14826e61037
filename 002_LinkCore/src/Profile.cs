namespace Link.Core;

/// <summary>
/// One server from a subscription, keeping what the tunnel needs to connect with it. Profiles.Parse
/// creates it; the vault stores it as JSON.
/// </summary>
public sealed class Profile
{
    /// <summary>
    /// Stays the same for the same server across refreshes: a hash of protocol, host, port and
    /// credential (id, password or the WireGuard peer and private key).
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>The name the share link, JSON or file gives the server.</summary>
    public string Name { get; set; } = "";
    /// <summary>Lower case: "vless", "vmess", "trojan", "shadowsocks", "wireguard" or "amneziawg".</summary>
    public string Protocol { get; set; } = "";
    /// <summary>
    /// The Xray transport (network), lower case: "tcp" (default), "ws", "grpc", "httpupgrade",
    /// "xhttp", "kcp", "quic" or "h2"; "udp" for WireGuard and AmneziaWG.
    /// </summary>
    public string Transport { get; set; } = "";
    /// <summary>Server address (name or IP, without brackets).</summary>
    public string Host { get; set; } = "";
    public int Port { get; set; }
    /// <summary>
    /// vless / vmess / trojan / shadowsocks: the share link's parameters under the share-link
    /// (query) names, so the tunnel builds its outbound from them. Keys present only when set:
    /// <list type="bullet">
    /// <item>"id": user UUID (vless, vmess); "password": trojan and shadowsocks password;
    /// "method": shadowsocks cipher; "alterId": vmess alterId; "encryption": vless encryption
    /// ("none") or vmess user security ("auto", "aes-128-gcm", …).</item>
    /// <item>"flow": vless flow (e.g. "xtls-rprx-vision").</item>
    /// <item>"security": "none", "tls" or "reality"; with it "sni", "fp" (fingerprint), "alpn"
    /// (comma-separated), "allowInsecure" ("1"), and for REALITY "pbk", "sid", "spx".</item>
    /// <item>"type": the transport, same as <see cref="Transport"/>; its settings "path",
    /// "host", "serviceName", "mode", "authority", "headerType", "seed".</item>
    /// </list>
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; } = new();
    /// <summary>
    /// wireguard / amneziawg: the client .conf text, already checked and normalised by
    /// AmneziaConfig (the tunnel writes AmneziaConfig.Parse(Config).Text). Null for the other
    /// protocols.
    /// </summary>
    public string? Config { get; set; }
}
