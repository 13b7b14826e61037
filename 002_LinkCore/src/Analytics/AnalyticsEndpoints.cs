using System;
using System.Linq;
using System.Reflection;

namespace Link.Core.Analytics;

/// <summary>Analytics endpoints: a fixed host per region, plus the project keys
/// baked into the assembly metadata (<see cref="MetadataKey"/>, "domestic|overseas")
/// or supplied through the environment.</summary>
public sealed record AnalyticsEndpoints(string? DomesticHost,
                                        string? DomesticKey,
                                        string? OverseasHost,
                                        string? OverseasKey)
{
    /// <summary>Region → (host, key).</summary>
    public (string? host, string? key) For(AnalyticsRegion r) => r == AnalyticsRegion.Domestic
        ? (DomesticHost, DomesticKey)
        : (OverseasHost, OverseasKey);

    public const string DefaultDomesticHost = "https://posthog.domestic.example";
    public const string DefaultOverseasHost = "https://posthog.overseas.example";

    /// <summary>The one metadata key that carries the baked keys. There is no host
    /// key; hosts are the fixed named constants above.</summary>
    public const string MetadataKey = "PostHogKeys";

    /// <summary>Process env wins over the baked build.</summary>
    public static AnalyticsEndpoints Load()
    {
        var meta = typeof(AnalyticsEndpoints).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == MetadataKey)?.Value;
        // The keys come from a single "domestic|overseas" string, for example "abc|def" gives
        // ("abc", "def").
        var (bakedDomestic, bakedOverseas) = ParseKeys(meta);

        // Hosts are always the fixed constants. Only the keys can be overridden, and a non-blank
        // environment value wins over the baked key.
        return new AnalyticsEndpoints(
            DomesticHost:  DefaultDomesticHost,
            DomesticKey:   Pick(Environment.GetEnvironmentVariable("LIQUID_POSTHOG_KEY_CN"),   bakedDomestic),
            OverseasHost:  DefaultOverseasHost,
            OverseasKey:   Pick(Environment.GetEnvironmentVariable("LIQUID_POSTHOG_KEY_INTL"), bakedOverseas));
    }

    /// <summary>"domestic|overseas" — the two key slots. Missing → (null, null).</summary>
    public static (string? Domestic, string? Overseas) ParseKeys(string? baked)
    {
        if (string.IsNullOrWhiteSpace(baked)) return (null, null);
        // Any parts after the second "|" are ignored. A string with no "|" fills only the domestic
        // key.
        var p = baked.Split('|');
        return (Clean(p[0]), p.Length > 1 ? Clean(p[1]) : null);
    }

    /// <summary>
    /// A whitespace-only environment value counts as unset, so it falls back to the baked key.
    /// </summary>
    static string? Pick(string? env, string? baked) => Clean(env) ?? baked;
    static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
