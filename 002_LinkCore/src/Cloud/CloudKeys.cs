using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Link.Core.Cloud;

/// <summary>
///     Where the credential pairs come from, in the order they are checked:
///     <list type="bullet">
///         <item>
///             <term>the running assembly</term>
///             <description>
///                 a base64(XOR(key file)) string under <see cref="MetadataKey" />
///             </description>
///         </item>
///         <item>
///             <term><c>DORVIVIA_CLOUD_KEYS</c></term>
///             <description>
///                 the path of a file holding <c>key=value</c> lines
///             </description>
///         </item>
///         <item>
///             <term><c>installer/input/dorvivia-cloud.keys</c></term>
///             <description>
///                 the same file, next to a source checkout's <c>DorviviaGlassesLink.slnx</c>
///             </description>
///         </item>
///     </list>
/// </summary>
public sealed class CloudKeys
{
    /// <summary>The assembly metadata key the embedded pair is stored under.</summary>
    public const string MetadataKey = "DorviviaCloud";

    public const string FileName = "dorvivia-cloud.keys";
    public const string CloudAk = "cloud.ak";
    public const string CloudSk = "cloud.sk";
    public const string PlaceAk = "place.ak";
    public const string PlaceSk = "place.sk";

    /// <summary>Obfuscates the embedded pair; it is not encryption.</summary>
    static readonly byte[] s_salt =
    [
        0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07,
        0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10
    ];

    /// <summary>No keys at all; what <see cref="Load" /> returns when no source has any.</summary>
    public static CloudKeys Empty { get; } = new(new Dictionary<string, string>());

    /// <summary>
    /// Load runs once, on the first read of Shared; a keys file that changes later is not seen by
    /// this process.
    /// </summary>
    static readonly Lazy<CloudKeys> s_shared = new(Load);
    readonly IReadOnlyDictionary<string, string> _values;

    /// <summary>
    /// An empty value counts as missing. Lookup is ordinal and case-sensitive, and Parse lowercases
    /// keys, so names must be passed in lowercase, as the constants are.
    /// </summary>
    public string? this[string name] => _values.TryGetValue(name, out var v) && v.Length > 0 ? v : null;

    /// <summary>Where these were loaded from — <c>assembly</c> for the embedded pair, a path otherwise.</summary>
    public string Source { get; init; } = "none";

    public CloudKeys(IReadOnlyDictionary<string, string> values)
    {
        _values = values;
    }

    /// <summary>
    ///     The keys this process holds, loaded once. The embedded pair comes first and everything else is a fallback.
    /// </summary>
    public static CloudKeys Shared => s_shared.Value;

    /// <summary>True when every named value is present.</summary>
    public bool Has(params string[] names) => names.All(n => this[n] != null);

    /// <summary>
    ///     The placement identity. Null unless place.ak AND place.sk are both present.
    /// </summary>
    public (string Ak, string Sk)? PlacePair
        => this[PlaceAk] is { } ak && this[PlaceSk] is { } sk ? (ak, sk) : null;

    /// <summary>
    ///     `key=value` lines, blank lines and `#` comments ignored, keys lowercased and trimmed, values trimmed.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Parse(string text)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        // Splitting on '\n' alone still parses CRLF files, because Trim removes the trailing '\r'.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            var split = line.IndexOf('=');
            // A line with no '=' or with an empty key is skipped. The split is at the first '=',
            // so values may contain '='.
            if (split <= 0)
            {
                continue;
            }

            // With a duplicate key, the last line wins.
            d[line[..split].Trim().ToLowerInvariant()] = line[(split + 1)..].Trim();
        }

        return d;
    }

    /// <summary>The exact inverse of <see cref="Decode" />. CRLF line endings are normalized first so the embedded
    /// key/value table is one line per pair regardless of how it is checked out.</summary>
    public static string Encode(string text)
    {
        return Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n"))));
    }

    public static CloudKeys? Decode(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        try
        {
            // Bad base64 yields null and Load falls back. A token that decodes but holds no pairs
            // still returns keys from "assembly" and stops the fallback.
            return new CloudKeys(Parse(Encoding.UTF8.GetString(Xor(Convert.FromBase64String(token.Trim()))))) { Source = "assembly" };
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static CloudKeys Load()
    {
        if (Decode(typeof(CloudKeys).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == MetadataKey)?.Value) is { } embedded)
        {
            return embedded;
        }

        // The environment variable is tried before the repo file. The first file that exists wins
        // even if it lacks the pairs; an empty file gives no keys rather than moving on.
        foreach (var source in new[]
                 {
                     Environment.GetEnvironmentVariable("DORVIVIA_CLOUD_KEYS"),
                     RepoFile(AppContext.BaseDirectory)
                 })
        {
            try
            {
                // An unset variable or a null RepoFile result is skipped here.
                if (!string.IsNullOrWhiteSpace(source) && File.Exists(source))
                {
                    return new CloudKeys(Parse(File.ReadAllText(source))) { Source = source };
                }
            }
            // An unreadable source is a normal miss; the next one is tried.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }

        return Empty;
    }

    /// <summary>
    ///     Walk up for the repo's own <c>DorviviaGlassesLink.slnx</c>, then look for the keys next to it. Installed layouts
    ///     have no such marker, so this is a no-op there.
    /// </summary>
    internal static string? RepoFile(string start)
    {
        try
        {
            // This walks up to the root. It returns the path next to the first marker found,
            // whether or not the keys file exists; Load checks that.
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
            {
                if (File.Exists(Path.Combine(d.FullName, "DorviviaGlassesLink.slnx")))
                {
                    return Path.Combine(d.FullName, "installer", "input", FileName);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        return null;
    }

    static byte[] Xor(byte[] data)
    {
        var o = new byte[data.Length];
        for (var i = 0; i < data.Length; i++)
        {
            // The salt repeats every 16 bytes, so byte 17 is XORed with s_salt[1].
            o[i] = (byte)(data[i] ^ s_salt[i % s_salt.Length]);
        }

        return o;
    }
}
