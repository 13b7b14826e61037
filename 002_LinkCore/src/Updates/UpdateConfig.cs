using System.Text.Json;

namespace Link.Core.Updates;

/// <summary>Where updates come from and what they must be signed with.</summary>
public sealed record UpdateConfig(string Feed, string Channel, string PublicKeyPem, bool CanInstall, string Source)
{
    public const string FileName = "update.json";
    public const string DefaultChannel = "beta";

    /// <summary>Other places the same feed is served from, tried after Feed.</summary>
    public IReadOnlyList<string> Mirrors { get; init; } = Array.Empty<string>();

    /// <summary>Feed first, then the mirrors, in order.</summary>
    public IReadOnlyList<string> Feeds => new[] { Feed }.Concat(Mirrors).ToArray();

    /// <summary>The manifest URL for one component on the main feed.</summary>
    public Uri ManifestUrlFor(string component) => ManifestUrlFor(component, Feed);

    /// <summary>The same URL against a given feed.</summary>
    public Uri ManifestUrlFor(string component, string feed)
        => new($"{feed.TrimEnd('/')}/windows/{component}/{Channel}/manifest.json");

    /// <summary>The manifest URL for one component on every feed, in order.</summary>
    public IReadOnlyList<Uri> ManifestUrlsFor(string component)
        => Feeds.Select(f => ManifestUrlFor(component, f)).ToList();

    /// <summary>
    /// Built from the main feed only, never from a mirror.
    /// </summary>
    public Uri? SignatureUrlFor(string component) => new(ManifestUrlFor(component) + ".sig");

    public Uri? ManifestUrl => ManifestUrlFor(LiquidComponent.App);
    public Uri? SignatureUrl => SignatureUrlFor(LiquidComponent.App);

    /// Reads the config beside the executable, or else the environment.
    public static UpdateConfig? Load()
        => Load(AppContext.BaseDirectory, Environment.GetEnvironmentVariable);

    public static UpdateConfig? Load(string installDir, Func<string, string?> env)
    {
        var file = Path.Combine(installDir, FileName);
        // A present config file wins outright; the environment is consulted only when no file
        // exists.
        if (File.Exists(file))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                var feed = Str(root, "feed");
                var key = Str(root, "publicKey");
                // Both feed and key are required and the feed must be http(s); otherwise the file
                // counts as malformed.
                if (!string.IsNullOrWhiteSpace(feed) && !string.IsNullOrWhiteSpace(key) && IsHttp(feed))
                {
                    // Non-string mirror entries are dropped silently rather than failing the whole
                    // config.
                    IEnumerable<string> mirrors = root.TryGetProperty("mirrors", out var m) && m.ValueKind == JsonValueKind.Array
                        ? m.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)
                        : Array.Empty<string>();
                    // CanInstall is true only for the file config; the environment path always
                    // sets false.
                    return new UpdateConfig(feed.Trim(), ChannelOf(Str(root, "channel")), key.Trim(), true, file) { Mirrors = MirrorsOf(feed, mirrors) };
                }
            }
            catch { }
            // A malformed config disables updates; the host still runs.
            return null;
        }

        // Developer test path. Requires BOTH the feed and the exact signing key.
        var feedEnv = env("LIQUID_UPDATE_FEED");
        var keyEnv = env("LIQUID_UPDATE_KEY");
        // Either variable missing or a non-http feed disables updates entirely.
        if (string.IsNullOrWhiteSpace(feedEnv) || string.IsNullOrWhiteSpace(keyEnv) || !IsHttp(feedEnv)) return null;
        var pem = keyEnv.Trim();
        // A value holding a PEM header is used inline; any other value is read as a file path.
        if (!pem.Contains("-----BEGIN", StringComparison.Ordinal))
        {
            // Treated as a path to a public-key PEM. A relative path is NOT resolved against
            // the install directory; it is only relative to the process working directory.
            try { pem = File.ReadAllText(pem).Trim(); } catch { return null; }
        }
        // Mirrors may be separated by commas or semicolons; empty pieces are dropped by MirrorsOf.
        return new UpdateConfig(feedEnv.Trim(), ChannelOf(env("LIQUID_UPDATE_CHANNEL")), pem, false, "environment")
            { Mirrors = MirrorsOf(feedEnv, (env("LIQUID_UPDATE_MIRRORS") ?? "").Split(',', ';')) };
    }

    /// Deduplicated, http(s) only, and without the feed itself, so no host gets asked twice.
    static IReadOnlyList<string> MirrorsOf(string feed, IEnumerable<string> mirrors)
    {
        // Seeded with the feed so a mirror equal to it, ignoring case and a trailing slash, is
        // dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { feed.Trim().TrimEnd('/') };
        // seen.Add returns false for repeats, so only each mirror's first occurrence is kept, in
        // given order.
        return mirrors.Select(x => x.Trim()).Where(x => x.Length > 0 && IsHttp(x) && seen.Add(x.TrimEnd('/'))).ToList();
    }

    /// <summary>
    /// Any non-string value counts as absent, not as an error.
    /// </summary>
    static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// An unset or malformed channel falls back to the default.
    static string ChannelOf(string? channel)
        => !string.IsNullOrWhiteSpace(channel) && channel.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')
            ? channel.Trim() : DefaultChannel;

    /// <summary>
    /// Both plain http and https are accepted here; signature verification is what the public key
    /// is for.
    /// </summary>
    static bool IsHttp(string url) => Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
}
