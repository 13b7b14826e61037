/*
 * Parses the text line by line, dropping comments, sorting each "Key = Value" into an [Interface]
 * or [Peer] section and checking every key against that section's allowed list. It then checks the
 * overall shape, works out the protocol and the first peer's host and port, and writes the text
 * back in canonical form. The constructor is private, so Parse is the only way to get an instance.
 */
using System.Globalization;
using System.Text;

namespace Link.Core;

/// <summary>
/// A WireGuard or AmneziaWG 1/2 client .conf, checked and normalised: comments and blank lines
/// dropped, sections and keys in their canonical spelling, one "Key = Value" per line.
/// </summary>
public sealed class AmneziaConfig
{
    /// <summary>
    /// Order matters: any key at or after "Jc" counts as an AmneziaWG parameter when Parse picks
    /// the protocol.
    /// </summary>
    static readonly string[] InterfaceKeys = ["PrivateKey", "Address", "DNS", "MTU", "ListenPort", "Jc", "Jmin", "Jmax", "S1", "S2", "S3", "S4", "H1", "H2", "H3", "H4", "I1", "I2", "I3", "I4", "I5"];
    static readonly string[] PeerKeys = ["PublicKey", "PresharedKey", "AllowedIPs", "Endpoint", "PersistentKeepalive"];
    /// <summary>
    /// Values of these keys must be plain unsigned decimal digits that fit a uint. "1420" passes,
    /// but "-1", "+5" and "0x10" fail.
    /// </summary>
    static readonly string[] Numbers = ["MTU", "ListenPort", "Jc", "Jmin", "Jmax", "S1", "S2", "S3", "S4", "PersistentKeepalive"];

    public string Text { get; }
    /// <summary>"amneziawg" when the [Interface] holds AmneziaWG parameters, else "wireguard".</summary>
    public string Protocol { get; }
    /// <summary>The first peer's endpoint.</summary>
    public string Host { get; }
    public int Port { get; }
    internal string PrivateKey { get; }

    AmneziaConfig(string text, string protocol, string host, int port, string privateKey) { Text = text; Protocol = protocol; Host = host; Port = port; PrivateKey = privateKey; }

    public static AmneziaConfig Parse(string text)
    {
        var sections = new List<(string Name, List<(string Key, string Value)> Values)>();
        foreach (var raw in text.Split('\n'))
        {
            // Everything from the first '#' on is cut before Unwrap, and an empty result is
            // skipped.
            var line = Profiles.Unwrap(raw.IndexOf('#') is var hash and >= 0 ? raw.Substring(0, hash) : raw);
            if (line.Length == 0) continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                var name = line.Substring(1, line.Length - 2).Trim();
                if (!name.Equals("Interface", StringComparison.OrdinalIgnoreCase) && !name.Equals("Peer", StringComparison.OrdinalIgnoreCase)) throw new ProfileImportException($"Раздел [{name}] не поддерживается в .conf.");
                sections.Add((name.Equals("Peer", StringComparison.OrdinalIgnoreCase) ? "Peer" : "Interface", []));
                continue;
            }
            var equals = line.IndexOf('=');
            // Rejects a line with no '=', an empty key, or a parameter that comes before any
            // section header.
            if (equals <= 0 || sections.Count == 0) throw new ProfileImportException($"Строка «{line}» не похожа на параметр .conf.");
            var given = line.Substring(0, equals).Trim();
            // Looks the key up without regard to case in the current (last) section's list and
            // stores the canonical spelling. Duplicate keys are kept, and Get later reads the
            // first one.
            var key = (sections[^1].Name == "Peer" ? PeerKeys : InterfaceKeys).FirstOrDefault(k => k.Equals(given, StringComparison.OrdinalIgnoreCase))
                ?? throw new ProfileImportException($"Параметр {given} в разделе [{sections[^1].Name}] не поддерживается.");
            var value = line.Substring(equals + 1).Trim();
            if (Numbers.Contains(key) && !uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out _)) throw new ProfileImportException($"{key} в .conf должен быть числом.");
            sections[^1].Values.Add((key, value));
        }
        // Requires exactly one [Interface], and it must come first, so Skip(1) leaves only [Peer]
        // sections.
        if (sections.Count(s => s.Name == "Interface") != 1 || sections[0].Name != "Interface") throw new ProfileImportException("В .conf должен быть один раздел [Interface] в начале.");
        var peers = sections.Skip(1).ToList();
        if (peers.Count == 0) throw new ProfileImportException("В .conf нет раздела [Peer].");
        // Returns the first matching value, or null when the key is absent, because the default
        // tuple's Value is null.
        string? Get(List<(string Key, string Value)> values, string key) => values.FirstOrDefault(v => v.Key == key).Value;
        var privateKey = Get(sections[0].Values, "PrivateKey");
        if (!IsKey(privateKey)) throw new ProfileImportException("В [Interface] нет корректного PrivateKey.");
        if (Get(sections[0].Values, "Address") == null) throw new ProfileImportException("В [Interface] нет Address.");
        if (peers.Any(p => !IsKey(Get(p.Values, "PublicKey")))) throw new ProfileImportException("В [Peer] нет корректного PublicKey.");
        var endpoint = Get(peers[0].Values, "Endpoint") ?? throw new ProfileImportException("В [Peer] нет Endpoint.");
        // Splitting at the last colon keeps IPv6 working: "[::1]:51820" gives host "::1" and port
        // 51820. An endpoint like ":51820" fails because colon is 0.
        var colon = endpoint.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(endpoint.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535) throw new ProfileImportException("Endpoint в .conf должен быть вида адрес:порт.");
        // An [Interface] with only PrivateKey, Address and DNS gives "wireguard"; adding "Jc = 4"
        // gives "amneziawg".
        var protocol = sections[0].Values.Any(v => Array.IndexOf(InterfaceKeys, v.Key) >= Array.IndexOf(InterfaceKeys, "Jc")) ? "amneziawg" : "wireguard";
        var normal = new StringBuilder();
        foreach (var section in sections)
        {
            // Puts a blank line between sections.
            if (normal.Length > 0) normal.Append('\n');
            normal.Append('[').Append(section.Name).Append("]\n");
            foreach (var (key, value) in section.Values) normal.Append(key).Append(" = ").Append(value).Append('\n');
        }
        return new(normal.ToString(), protocol, endpoint.Substring(0, colon).Trim('[', ']'), port, privateKey!);
    }

    /// <summary>A WireGuard key: 32 bytes in base64.</summary>
    static bool IsKey(string? value)
    {
        // 44 base64 characters decode to exactly 32 bytes. The decode also rejects characters that
        // are not valid base64.
        if (value is not { Length: 44 }) return false;
        try { return Convert.FromBase64String(value).Length == 32; }
        catch (FormatException) { return false; }
    }
}
