using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Link.Core;
using Xunit;

namespace LinkCore.Tests;

/// <summary>
/// Profiles.Parse through each import path the help text lists, then its rules and error paths.
/// </summary>
public sealed class ProfilesTests
{
    const string Id = "6f1c2b9e-4d3a-4f5e-9a8b-7c6d5e4f3a21";
    /// <summary>
    /// The query carries ws transport, tls and a percent-encoded path. The fragment "Berlin%201"
    /// becomes the name "Berlin 1".
    /// </summary>
    const string Vless = $"vless://{Id}@vpn.example:443?type=ws&security=tls&sni=cdn.example&path=%2Fws&host=cdn.example#Berlin%201";
    /// <summary>
    /// The IPv6 host comes back without brackets, and the percent-encoded password comes back
    /// decoded.
    /// </summary>
    const string Trojan = "trojan://p%40ss@[2001:db8::1]:8443?type=grpc&serviceName=tun#Trojan";
    const string Shadowsocks = "ss://Y2hhY2hhMjAtaWV0Zi1wb2x5MTMwNTpzZWNyZXQ@ss.example:8388#SS";
    const string PrivateKey = "yAup8SN+mJEFao15oed8vzBId+xv2aVTQvLJtJ7mBbs=", PublicKey = "xTERU5vayPykE5eywepk8f625MxFPAs2ZFS8iEfn6Gd=";
    /// <summary>
    /// The expected normalised text below drops the comment line and the trailing "# port" comment,
    /// and writes "privatekey" as "PrivateKey".
    /// </summary>
    const string Conf = $"# from the server\n[Interface]\nprivatekey = {PrivateKey}\nAddress = 10.8.0.2/32\nDNS = 1.1.1.1\nJc = 4\nH1 = 1\n\n[Peer]\nPublicKey = {PublicKey}\nAllowedIPs = 0.0.0.0/0\nEndpoint = awg.example:51820 # port\n";

    static string Vmess(object json) => "vmess://" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(json));
    /// <summary>
    /// last_config is itself a JSON string wrapping the config text. With a null config the
    /// container holds only a port, which import refuses.
    /// </summary>
    static string AmneziaJson(string? config) => JsonSerializer.Serialize(new { description = "Amsterdam", hostName = "awg.example", containers = new object[] { new { container = "amnezia-awg", awg = config == null ? (object)new { port = "51820" } : new { last_config = JsonSerializer.Serialize(new { config }) } } } });

    /// <summary>vpn:// is base64url of qCompress data: a 4-byte big-endian length, then a zlib stream.</summary>
    static string VpnLink(string json)
    {
        var data = Encoding.UTF8.GetBytes(json);
        using var packed = new MemoryStream();
        // The prefix is the uncompressed byte count, most significant byte first. For example, 300
        // bytes gives 00 00 01 2C.
        packed.Write([(byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length]);
        // leaveOpen true keeps packed usable after disposal, and disposal flushes the compressed
        // data before ToArray.
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) zlib.Write(data);
        // Base64url without padding: '=' is dropped, '+' becomes '-' and '/' becomes '_'.
        return "vpn://" + Convert.ToBase64String(packed.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    [Fact]
    public void Share_links_one_per_line_in_any_line_ending_give_one_profile_each_with_their_parameters()
    {
        // Four links separated by CRLF, a lone CR and an LF. The trailing newline adds no profile.
        var profiles = Profiles.Parse($"{Vless}\r\n{Vmess(new { ps = "VMess", add = "vm.example", port = 8080, id = Id, aid = "0", net = "grpc", path = "svc", tls = "tls" })}\r{Trojan}\n{Shadowsocks}\n");
        Assert.Equal(["vless", "vmess", "trojan", "shadowsocks"], profiles.Select(p => p.Protocol));
        Assert.Equal(["Berlin 1", "VMess", "Trojan", "SS"], profiles.Select(p => p.Name));
        Assert.Equal(["ws", "grpc", "grpc", "tcp"], profiles.Select(p => p.Transport));
        Assert.Equal(("vpn.example", 443), (profiles[0].Host, profiles[0].Port));
        // The user part becomes id, the query values are decoded, and encryption defaults to
        // "none".
        Assert.Equal(new Dictionary<string, string> { ["id"] = Id, ["type"] = "ws", ["security"] = "tls", ["sni"] = "cdn.example", ["path"] = "/ws", ["host"] = "cdn.example", ["encryption"] = "none" }, profiles[0].Parameters);
        // The vmess JSON maps net grpc to the transport, path to serviceName and tls to security.
        // Encryption defaults to "auto".
        Assert.Equal(("vm.example", 8080, "svc", "tls", "auto"), (profiles[1].Host, profiles[1].Port, profiles[1].Parameters["serviceName"], profiles[1].Parameters["security"], profiles[1].Parameters["encryption"]));
        Assert.Equal(("2001:db8::1", "p@ss", "tls", "tun"), (profiles[2].Host, profiles[2].Parameters["password"], profiles[2].Parameters["security"], profiles[2].Parameters["serviceName"]));
        // With no transport given, shadowsocks reads as tcp, as the Transport list above shows.
        Assert.Equal(("chacha20-ietf-poly1305", "secret"), (profiles[3].Parameters["method"], profiles[3].Parameters["password"]));
    }

    [Fact]
    public void A_base64_subscription_body_gives_its_links()
    {
        var body = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Vless}\n{Trojan}\n"));
        // The encoded body is split by a newline at character 40 and still yields both links.
        Assert.Equal(["Berlin 1", "Trojan"], Profiles.Parse(body[..40] + "\n" + body[40..]).Select(p => p.Name));
    }

    [Fact]
    public void A_conf_file_gives_an_amneziawg_profile_with_its_normalised_config()
    {
        var profile = Assert.Single(Profiles.Parse(Conf));
        Assert.Equal(("amneziawg", "udp", "awg.example", 51820), (profile.Protocol, profile.Transport, profile.Host, profile.Port));
        // Host and port come from the Endpoint line. The transport is udp.
        Assert.Equal($"[Interface]\nPrivateKey = {PrivateKey}\nAddress = 10.8.0.2/32\nDNS = 1.1.1.1\nJc = 4\nH1 = 1\n\n[Peer]\nPublicKey = {PublicKey}\nAllowedIPs = 0.0.0.0/0\nEndpoint = awg.example:51820\n", profile.Config);
    }

    [Fact]
    public void A_vpn_link_gives_the_ready_profile_it_holds()
    {
        var profile = Assert.Single(Profiles.Parse(VpnLink(AmneziaJson(Conf))));
        Assert.Equal(("Amsterdam", "amneziawg", "awg.example"), (profile.Name, profile.Protocol, profile.Host));
        // The packed link's config equals what parsing the same conf text directly gives.
        Assert.Equal(AmneziaConfig.Parse(Conf).Text, profile.Config);
    }

    [Fact]
    public void Amnezia_json_gives_the_ready_profile_it_holds()
    {
        // The JSON form imports without the Jc and H1 lines.
        Assert.Equal("Amsterdam", Assert.Single(Profiles.Parse(AmneziaJson(Conf.Replace("Jc = 4\nH1 = 1\n", "")))).Name);
    }

    [Fact]
    public void The_id_stays_for_the_same_server_and_credential_and_changes_with_either()
    {
        static string IdOf(string link) => Profiles.Parse(link)[0].Id;
        var id = IdOf(Vless);
        // Renaming, changing the transport or changing host case keeps the id. Changing the
        // credential, the port or the scheme changes it.
        Assert.Equal(id, IdOf(Vless.Replace("#Berlin%201", "#Renamed").Replace("type=ws", "type=grpc")));
        Assert.Equal(id, IdOf(Vless.Replace("vpn.example", "VPN.example")));
        Assert.NotEqual(id, IdOf(Vless.Replace(Id[..8], "00000000")));
        Assert.NotEqual(id, IdOf(Vless.Replace(":443", ":8443")));
        Assert.NotEqual(IdOf(Trojan), IdOf(Trojan.Replace("trojan://", "vless://")));
    }

    [Fact]
    public void Unwrap_trims_whitespace_and_invisible_characters_from_both_ends_only()
    {
        // Leading BOM, zero-width and whitespace characters and trailing mark and no-break space
        // are removed. The inner space in "a b" stays.
        Assert.Equal("vless://a b", Profiles.Unwrap("\uFEFF\u200B \t\r\nvless://a b\u200E\u00A0\n"));
        Assert.Equal("Berlin 1", Profiles.Parse("\u200B" + Vless + "\u200B")[0].Name);
    }

    [Fact]
    public void Legacy_shadowsocks_and_link_form_vmess_are_read()
    {
        // The legacy form encodes method:password@host:port as a whole. Only the first colon
        // splits method from password, so "pa:ss" survives intact.
        var legacy = "ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-256-gcm:pa:ss@ss.example:8388")) + "#Old";
        // vmess in the plain link form rather than base64 JSON.
        var profiles = Profiles.Parse($"{legacy}\nvmess://{Id}@vm.example:443?type=ws&security=tls#Link");
        Assert.Equal(("ss.example", "aes-256-gcm", "pa:ss"), (profiles[0].Host, profiles[0].Parameters["method"], profiles[0].Parameters["password"]));
        Assert.Equal(("vmess", Id, "ws"), (profiles[1].Protocol, profiles[1].Parameters["id"], profiles[1].Transport));
    }

    [Fact]
    public void Lines_that_cannot_be_read_are_skipped_when_another_can()
    {
        // The unsupported scheme and the vless with an empty id are dropped because a readable
        // line is present. Alone they throw, as the theory below shows.
        Assert.Equal(["Berlin 1"], Profiles.Parse($"hysteria2://x@h.example:443#H\n{Vless}\nvless://@broken:1\n").Select(p => p.Name));
    }

    [Theory]
    [InlineData("", "Пусто")]
    [InlineData(" \u200B\n", "Пусто")]
    [InlineData("hello, this is not a link", "Не удалось распознать")]
    [InlineData("aGVsbG8=", "Не удалось распознать")]
    [InlineData("hysteria2://secret@h.example:443#H", "hysteria2:// не поддерживаются")]
    [InlineData("http://sub.example/links", "HTTPS-ссылка")]
    [InlineData("vless://@vpn.example:443", "нет id")]
    [InlineData("vless://id@vpn.example", "нет адреса сервера с портом")]
    [InlineData("vless://id@vpn.example:70000", "неверный порт")]
    [InlineData("vless://id@vpn.example:443?security=reality&sni=a", "(pbk)")]
    [InlineData("ss://YWVzLTI1Ni1nY206cGFzcw@ss.example:8388?plugin=obfs-local%3Bobfs%3Dhttp", "plugin")]
    [InlineData("vmess://eyJhZGQiOiJ2bS5leGFtcGxlIn0", "нет id")]
    [InlineData("vpn://!!!", "повреждена")]
    [InlineData("{\"containers\": 5}", "нет готовой конфигурации")]
    [InlineData("{not json", "JSON не похож")]
    public void What_cannot_be_imported_throws_a_message_for_the_user(string text, string message) =>
        Assert.Contains(message, Assert.Throws<ProfileImportException>(() => Profiles.Parse(text)).Message);

    /// <summary>
    /// The container holds only a port and no last_config, so the import is refused with the
    /// server-management-keys reason.
    /// </summary>
    [Fact]
    public void A_vpn_link_with_server_management_keys_only_is_refused_with_the_help_text_reason() =>
        Assert.Contains("Ключи управления сервером", Assert.Throws<ProfileImportException>(() => Profiles.Parse(VpnLink(AmneziaJson(null)))).Message);
}
