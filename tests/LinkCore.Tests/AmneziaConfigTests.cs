/*
 * Feeds AmneziaConfig.Parse texts built from one valid Interface section and one Peer section,
 * changed one piece at a time. It checks either the protocol, endpoint and normalised text Parse
 * returns, or the message of the ProfileImportException it throws.
 */
using Link.Core;
using Xunit;

namespace LinkCore.Tests;

/// <summary>
/// AmneziaConfig.Parse: the checks and the normalised text that import and the service host use.
/// </summary>
public sealed class AmneziaConfigTests
{
    const string Interface = "[Interface]\nPrivateKey = yAup8SN+mJEFao15oed8vzBId+xv2aVTQvLJtJ7mBbs=\nAddress = 10.8.0.2/32\n";
    const string Peer = "[Peer]\nPublicKey = xTIBA5rboUvnH4htodjb6e697QjLERt1NAB4mZqp8Dg=\nAllowedIPs = 0.0.0.0/0\nEndpoint = [2001:db8::1]:51820\n";

    [Fact]
    public void A_plain_wireguard_config_keeps_its_lines_and_its_first_peer_endpoint()
    {
        // The input has CRLF endings and a leading blank line. The expected Text uses LF and drops
        // that leading line, and the bracketed IPv6 endpoint splits into host 2001:db8::1 and port
        // 51820.
        var config = AmneziaConfig.Parse("\r\n" + Interface.Replace("\n", "\r\n") + "\r\n" + Peer.Replace("\n", "\r\n"));
        Assert.Equal(("wireguard", "2001:db8::1", 51820), (config.Protocol, config.Host, config.Port));
        Assert.Equal(Interface + "\n" + Peer, config.Text);
    }

    /// <summary>
    /// Any one of these lines added to the Interface section is enough to make the protocol
    /// amneziawg instead of wireguard.
    /// </summary>
    [Theory]
    [InlineData("S3 = 10\n")]
    [InlineData("H1 = 100-200\n")]
    [InlineData("I1 = <b 0x01>\n")]
    public void AmneziaWG_1_and_2_parameters_make_an_amneziawg_config(string line) =>
        Assert.Equal("amneziawg", AmneziaConfig.Parse(Interface + line + "\n" + Peer).Protocol);

    [Theory]
    [InlineData(Peer, "[Interface]")]
    [InlineData(Interface, "нет раздела [Peer]")]
    [InlineData(Interface + "PostUp = curl x\n" + Peer, "PostUp")]
    [InlineData(Interface + "[Server]\n" + Peer, "[Server]")]
    [InlineData(Interface + "MTU = big\n" + Peer, "MTU")]
    [InlineData(Interface + "just text\n" + Peer, "не похожа")]
    public void A_config_that_cannot_run_is_refused(string text, string message) =>
        Assert.Contains(message, Assert.Throws<ProfileImportException>(() => AmneziaConfig.Parse(text)).Message);

    /// <summary>
    /// Each case replaces find with replace in the joined config. An empty replace deletes the
    /// line, and swapping the bracketed address for a bare host leaves an endpoint without a port.
    /// </summary>
    [Theory]
    [InlineData("PrivateKey = yAup8SN+mJEFao15oed8vzBId+xv2aVTQvLJtJ7mBbs=", "PrivateKey = short", "PrivateKey")]
    [InlineData("Address = 10.8.0.2/32\n", "", "Address")]
    [InlineData("PublicKey = xTIBA5rboUvnH4htodjb6e697QjLERt1NAB4mZqp8Dg=", "PublicKey = bad", "PublicKey")]
    [InlineData("Endpoint = [2001:db8::1]:51820\n", "", "Endpoint")]
    [InlineData("[2001:db8::1]:51820", "awg.example", "адрес:порт")]
    public void A_missing_or_broken_key_or_endpoint_is_named(string find, string replace, string message) =>
        Assert.Contains(message, Assert.Throws<ProfileImportException>(() => AmneziaConfig.Parse((Interface + "\n" + Peer).Replace(find, replace))).Message);
}
