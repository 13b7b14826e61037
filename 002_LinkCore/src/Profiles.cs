using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Link.Core;

/// <summary>
/// Reads the formats the help text lists into profiles: VLESS, VMess, Trojan and Shadowsocks share
/// links (one per line, or a base64 subscription body), WireGuard / AmneziaWG client .conf files,
/// Amnezia vpn:// links, and the Amnezia JSON that a vpn:// link holds.
/// </summary>
public static class Profiles
{
    const string Supported = "Поддерживаются VLESS, VMess, Trojan, Shadowsocks, WireGuard, AmneziaWG, vpn:// и JSON Amnezia.";

    /// <summary>
    /// Trims whitespace and invisible characters (zero-width spaces, BOM, direction marks,
    /// control characters) from both ends.
    /// </summary>
    public static string Unwrap(string text)
    {
        int start = 0, end = text.Length;
        while (start < end && Invisible(text[start])) start++;
        while (end > start && Invisible(text[end - 1])) end--;
        return text.Substring(start, end - start);
    }

    static bool Invisible(char c) => char.IsWhiteSpace(c) || char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format;

    /// <summary>
    /// Returns at least one profile, or throws ProfileImportException. In a list of links, lines
    /// that cannot be read are skipped as long as one can; otherwise the first line's error is
    /// thrown.
    /// </summary>
    public static List<Profile> Parse(string text)
    {
        text = Unwrap(text);
        if (text.Length == 0) throw new ProfileImportException("Пусто: вставьте ссылку, подписку или конфигурацию.");
        if (text[0] == '{') return Amnezia(text);
        if (text.IndexOf("[Interface]", StringComparison.OrdinalIgnoreCase) >= 0) return [Conf(text)];
        // A subscription body without "://" is base64 of the link list.
        if (text.IndexOf("://", StringComparison.Ordinal) < 0 && Base64(text) is { } body)
            try { text = Unwrap(Utf8(body)); } catch (ArgumentException) { }
        var profiles = new List<Profile>();
        ProfileImportException? first = null;
        foreach (var line in text.Split('\r', '\n').Select(Unwrap).Where(l => l.Length > 0))
        {
            try { profiles.AddRange(FromLine(line)); }
            catch (ProfileImportException error) { first ??= error; }
        }
        return profiles.Count > 0 ? profiles : throw first!;
    }

    static IEnumerable<Profile> FromLine(string line)
    {
        var split = line.IndexOf("://", StringComparison.Ordinal);
        var scheme = split > 0 ? line.Substring(0, split).ToLowerInvariant() : "";
        return scheme switch
        {
            "vless" => [Vless(line)],
            "vmess" => [Vmess(line)],
            "trojan" => [Trojan(line)],
            "ss" => [Shadowsocks(line)],
            "vpn" => Amnezia(Vpn(line)),
            // The message SubscriptionClient gives: only https links are fetched as subscriptions.
            "http" or "https" => throw new ProfileImportException("Для подписки нужна HTTPS-ссылка без логина и пароля в адресе."),
            "" => throw new ProfileImportException("Не удалось распознать ссылку или конфигурацию. " + Supported),
            _ => throw new ProfileImportException($"Ссылки {scheme}:// не поддерживаются. " + Supported)
        };
    }

    static Profile Vless(string line)
    {
        var link = Split(line);
        if (link.User.Length == 0) throw new ProfileImportException("В ссылке vless:// нет id пользователя.");
        link.Query["id"] = link.User;
        if (!link.Query.ContainsKey("encryption")) link.Query["encryption"] = "none";
        return Share("vless", link, link.User, "none");
    }

    static Profile Trojan(string line)
    {
        var link = Split(line);
        if (link.User.Length == 0) throw new ProfileImportException("В ссылке trojan:// нет пароля.");
        link.Query["password"] = link.User;
        return Share("trojan", link, link.User, "tls");
    }

    /// <summary>
    /// SIP002 (ss://base64url(method:password)@host:port or percent-encoded method:password) and
    /// the older ss://base64(method:password@host:port); plugins are not supported.
    /// </summary>
    static Profile Shadowsocks(string line)
    {
        var main = line.Substring(5).Split('#', '?')[0];
        if (main.IndexOf('@') < 0)
            line = "ss://" + Utf8(Base64(main) ?? throw new ProfileImportException("Ссылка ss:// повреждена.")) + line.Substring(5 + main.Length);
        var link = Split(line);
        if (link.Query.ContainsKey("plugin")) throw new ProfileImportException("Shadowsocks с plugin не поддерживается.");
        var user = link.User.IndexOf(':') > 0 ? link.User : Base64(link.User) is { } bytes ? Utf8(bytes) : "";
        var colon = user.IndexOf(':');
        if (colon <= 0) throw new ProfileImportException("В ссылке ss:// нет метода шифрования и пароля.");
        link.Query["method"] = user.Substring(0, colon).ToLowerInvariant();
        link.Query["password"] = user.Substring(colon + 1);
        return Share("shadowsocks", link, user, "none");
    }

    /// <summary>
    /// vmess://base64(JSON) in the v2rayN form (add, port, id, aid, scy, net, type, host, path, tls,
    /// sni, alpn, fp, ps), mapped to the share-link names; vmess://id@host:port?… as for vless.
    /// </summary>
    static Profile Vmess(string line)
    {
        if (Base64(line.Substring(8).Split('#')[0]) is not { } data)
        {
            var link = Split(line);
            if (link.User.Length == 0) throw new ProfileImportException("В ссылке vmess:// нет id пользователя.");
            link.Query["id"] = link.User;
            return Share("vmess", link, link.User, "none");
        }
        JsonElement json;
        try { using var document = JsonDocument.Parse(data); json = document.RootElement.Clone(); }
        catch (JsonException) { throw new ProfileImportException("Ссылка vmess:// повреждена."); }
        string Get(string name) => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) ? value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : value.ValueKind == JsonValueKind.Number ? value.GetRawText() : "" : "";
        var id = Get("id");
        if (id.Length == 0) throw new ProfileImportException("В ссылке vmess:// нет id пользователя.");
        var query = new Dictionary<string, string> { ["id"] = id, ["alterId"] = Get("aid"), ["encryption"] = Get("scy").Length > 0 ? Get("scy") : "auto", ["type"] = Get("net"), ["host"] = Get("host"), ["sni"] = Get("sni"), ["alpn"] = Get("alpn"), ["fp"] = Get("fp"), ["security"] = Get("tls") == "tls" ? "tls" : "none" };
        // v2rayN keeps the gRPC service name in path, and the header type in type.
        query[Get("net") == "grpc" ? "serviceName" : "path"] = Get("path");
        if (Get("type") is { Length: > 0 } header && header != "none") query["headerType"] = header;
        return Share("vmess", new(id, Get("add").Trim('[', ']'), Port(Get("port"), "vmess"), query, Get("ps")), id, "none");
    }

    static Profile Share(string protocol, Address link, string credential, string security)
    {
        var query = link.Query.Where(p => p.Value.Length > 0).ToDictionary(p => p.Key, p => p.Value);
        if (!query.ContainsKey("type")) query["type"] = "tcp";
        query["type"] = query["type"].ToLowerInvariant();
        if (!query.ContainsKey("security")) query["security"] = security;
        if (query["security"] == "reality" && !query.ContainsKey("pbk")) throw new ProfileImportException($"В ссылке {protocol} с REALITY нет открытого ключа (pbk).");
        if (link.Host.Length == 0) throw new ProfileImportException($"В ссылке {protocol} нет адреса сервера.");
        return new() { Id = Hash(protocol, link.Host, link.Port, credential), Name = link.Name.Length > 0 ? link.Name : $"{link.Host}:{link.Port}", Protocol = protocol, Transport = query["type"], Host = link.Host, Port = link.Port, Parameters = query };
    }

    sealed record Address(string User, string Host, int Port, Dictionary<string, string> Query, string Name);

    /// <summary>scheme://user@host:port/?query#name, with percent-decoding of user, query and name.</summary>
    static Address Split(string line)
    {
        var scheme = line.Substring(0, line.IndexOf("://", StringComparison.Ordinal));
        var rest = line.Substring(scheme.Length + 3);
        var name = "";
        if (rest.IndexOf('#') is var hash and >= 0) { name = Decode(rest.Substring(hash + 1)).Trim(); rest = rest.Substring(0, hash); }
        var query = new Dictionary<string, string>();
        if (rest.IndexOf('?') is var mark and >= 0)
        {
            foreach (var pair in rest.Substring(mark + 1).Split('&').Where(p => p.Length > 0))
                query[Decode(pair.Split('=')[0])] = Decode(pair.IndexOf('=') is var eq and >= 0 ? pair.Substring(eq + 1) : "");
            rest = rest.Substring(0, mark);
        }
        var at = rest.LastIndexOf('@');
        var user = at >= 0 ? Decode(rest.Substring(0, at)) : "";
        var server = rest.Substring(at + 1).Split('/')[0];
        var colon = server.LastIndexOf(':');
        if (colon <= 0 || server.EndsWith("]")) throw new ProfileImportException($"В ссылке {scheme}:// нет адреса сервера с портом.");
        return new(user, server.Substring(0, colon).Trim('[', ']'), Port(server.Substring(colon + 1), scheme), query, name);
    }

    static int Port(string text, string scheme) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is > 0 and <= 65535 ? port : throw new ProfileImportException($"В ссылке {scheme}:// неверный порт сервера.");

    static string Decode(string text) => Uri.UnescapeDataString(text);

    static Profile Conf(string text, string? name = null)
    {
        var config = AmneziaConfig.Parse(text);
        return new() { Id = Hash(config.Protocol, config.Host, config.Port, config.PrivateKey), Name = name ?? $"{config.Host}:{config.Port}", Protocol = config.Protocol, Transport = "udp", Host = config.Host, Port = config.Port, Config = config.Text };
    }

    /// <summary>
    /// vpn:// is base64url of Qt qCompress data (a 4-byte big-endian length, then a zlib stream)
    /// holding the Amnezia JSON; older links hold the JSON uncompressed.
    /// </summary>
    static string Vpn(string line)
    {
        var data = Base64(line.Substring(6)) ?? throw new ProfileImportException("Ссылка vpn:// повреждена: скопируйте её целиком.");
        if (data.Length < 6 || data[0] == '{') return Utf8(data);
        try
        {
            using var inflate = new DeflateStream(new MemoryStream(data, 6, data.Length - 6), CompressionMode.Decompress);
            using var json = new MemoryStream();
            inflate.CopyTo(json);
            return Utf8(json.ToArray());
        }
        catch (InvalidDataException) { throw new ProfileImportException("Ссылка vpn:// повреждена: скопируйте её целиком."); }
    }

    /// <summary>
    /// Amnezia JSON: each container that holds a ready client config (last_config, a JSON string
    /// whose "config" is the .conf text) gives one profile named after the server's description.
    /// </summary>
    static List<Profile> Amnezia(string text)
    {
        var profiles = new List<Profile>();
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            var name = root.TryGetProperty("description", out var description) && description.GetString() is { Length: > 0 } given ? given : null;
            if (root.TryGetProperty("containers", out var containers) && containers.ValueKind == JsonValueKind.Array)
                foreach (var container in containers.EnumerateArray().Where(c => c.ValueKind == JsonValueKind.Object))
                    foreach (var setting in container.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Object))
                        if (setting.Value.TryGetProperty("last_config", out var last) && last.ValueKind == JsonValueKind.String)
                        {
                            using var inner = JsonDocument.Parse(last.GetString()!);
                            if (inner.RootElement.TryGetProperty("config", out var config) && config.ValueKind == JsonValueKind.String) profiles.Add(Conf(config.GetString()!, name));
                        }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException) { throw new ProfileImportException("JSON не похож на профиль Amnezia. " + Supported); }
        return profiles.Count > 0 ? profiles : throw new ProfileImportException("В профиле Amnezia нет готовой конфигурации AmneziaWG/WireGuard. Ключи управления сервером и Premium не поддерживаются.");
    }

    /// <summary>Standard or URL-safe base64, with or without padding and line breaks; null when it is not.</summary>
    static byte[]? Base64(string text)
    {
        text = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/').TrimEnd('=');
        if (text.Length % 4 == 1) return null;
        try { return Convert.FromBase64String(text + new string('=', (4 - text.Length % 4) % 4)); }
        catch (FormatException) { return null; }
    }

    static string Utf8(byte[] data) => new UTF8Encoding(false, true).GetString(data);

    /// <summary>The profile Id: the same for the same protocol, server and credential.</summary>
    static string Hash(string protocol, string host, int port, string credential)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes($"{protocol}\n{host.ToLowerInvariant()}\n{port}\n{credential}")).Take(12).Select(b => b.ToString("x2")));
    }
}
