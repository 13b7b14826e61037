using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Link.Core.Glasses;
using Link.Core.Logs;

namespace Link.Core.Cloud;

/// <summary>Which cloud to talk to, and why.</summary>
public sealed record RegionDecision(CloudRegion Region, string Basis);

/// <summary>Works out which cloud to talk to — China or the rest of the world.
///
/// 1. A mainland Chinese system display language decides China without
///    asking anyone.
///
/// 2. Otherwise the server decides: a short signed call asks where this
///    computer is, and the country it names picks the cloud.
///
/// Any failure along the way returns the China cloud.</summary>
public sealed class RegionResolver
{
    public static readonly TimeSpan PlaceTimeout = TimeSpan.FromSeconds(5);

    private static readonly Lazy<RegionResolver> s_shared = new(
        () => new RegionResolver(CloudKeys.Shared));

    /// <summary>The one resolver the whole process uses, because the whole
    /// process needs the one answer.</summary>
    public static RegionResolver Shared => s_shared.Value;

    /// <summary>Where the question goes.</summary>
    public static string PlaceHost => Environment.GetEnvironmentVariable("DORVIVIA_PLACE_HOST") ?? "static.region-cloud.example"; // DORVIVIA_PLACE_HOST: a local stand-in
    public const string PlacePath = "/place";

    private readonly CloudKeys _keys;
    private readonly HttpMessageHandler? _handler;
    private readonly Func<string> _displayLanguage;
    private readonly Func<DateTime> _clock;
    private readonly object _gate = new();

    /// <summary>The question is asked at most once: callers that arrive
    /// together share one request.</summary>
    private Task<RegionDecision>? _task;

    public RegionResolver(
        CloudKeys keys,
        HttpMessageHandler? handler = null,
        Func<string>? displayLanguage = null,
        Func<DateTime>? clock = null)
    {
        _keys = keys;
        _handler = handler;
        _displayLanguage = displayLanguage ?? WindowsDisplayLanguage;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>What is already worked out, without starting anything — or
    /// null.</summary>
    public RegionDecision? Known => _task is { IsCompletedSuccessfully: true } done ? done.Result : null;

    /// <summary>Returns the cloud for this computer, asking the server only if the
    /// system language does not already answer. Never throws: any failure
    /// chooses the China cloud.</summary>
    public Task<RegionDecision> GetAsync()
    {
        // The lock makes concurrent first callers see the same task; once set, the task is reused
        // even if it finished with China after a failure, so the lookup is never retried in this
        // process.
        lock (_gate)
            return _task ??= Task.Run(ResolveAsync);
    }

    private async Task<RegionDecision> ResolveAsync()
    {
        var decision = await DecideAsync().ConfigureAwait(false);
        HubLog.Write("region", $"{(decision.Region == CloudRegion.China ? "China" : "outside China")} ({decision.Basis})");
        return decision;
    }

    private async Task<RegionDecision> DecideAsync()
    {
        string language;
        // A language lookup that throws counts as an empty name, which is not mainland, so the
        // server is asked instead.
        try { language = _displayLanguage(); }
        catch { language = ""; }
        if (IsMainlandLanguage(language))
            return new(CloudRegion.China, $"language {language}");

        // Without a place key pair no signed request can be made, so the answer falls to China
        // with no network call.
        if (_keys.PlacePair is not var (id, key)) return new(CloudRegion.China, $"language {language}, no place keys");

        try
        {
            // disposeHandler false keeps a supplied handler alive after this client is disposed,
            // so the caller can keep using it across calls.
            using var http = _handler is null
                ? new HttpClient()
                : new HttpClient(_handler, disposeHandler: false);
            http.Timeout = PlaceTimeout;

            // The "R" format gives an RFC 1123 date such as "Tue, 04 Jun 2024 10:00:00 GMT"; the
            // same string goes in the Date header and into the signature, so the two must match
            // exactly.
            var date = _clock().ToString("R", CultureInfo.InvariantCulture);
            using var req = new HttpRequestMessage(HttpMethod.Get, $"https://{PlaceHost}{PlacePath}");
            req.Headers.TryAddWithoutValidation("Date", date);
            // The signature covers the method, the path alone (without host) and the date, with no
            // body, so PlacePath must equal the path in the request URL.
            req.Headers.TryAddWithoutValidation("Authorization",
                $"DORVIVIA {id} {FirmwareCloudClient.Sign(key, "GET", PlacePath, null, date)}");
            req.Headers.UserAgent.ParseAdd("DorviviaLiquidHub");

            using var resp = await http.SendAsync(req).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return new(CloudRegion.China, $"language {language}, place failed: HTTP {(int)resp.StatusCode}");

            var country = ParseCountry(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            return string.IsNullOrWhiteSpace(country)
                ? new(CloudRegion.China, $"language {language}, place gave no country")
                : new(RegionOfCountry(country), $"language {language}, place {country}");
        }
        catch (Exception ex)
        {
            // HttpClient reports its timeout as TaskCanceledException, so that case is logged as
            // "timed out" rather than with the exception message.
            return new(CloudRegion.China,
                $"language {language}, place failed: {(ex is TaskCanceledException ? "timed out" : ex.Message)}");
        }
    }

    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    private static string WindowsDisplayLanguage()
    {
        // GetUserDefaultUILanguage exists only on Windows.
        if (!OperatingSystem.IsWindows())
            return CultureInfo.InstalledUICulture.Name;
        return CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()).Name;
    }

    /// <summary>
    /// Matches "zh-CN" and any "zh-Hans..." name, but not "zh-TW", "zh-HK" or a bare "zh".
    /// </summary>
    public static bool IsMainlandLanguage(string? name) =>
        name != null
        && (name.Equals("zh-CN", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A blank country counts as China, matching the rule that any missing answer picks the China
    /// cloud.
    /// </summary>
    public static CloudRegion RegionOfCountry(string? country) =>
        string.IsNullOrWhiteSpace(country)
        || country.Trim().Equals("CN", StringComparison.OrdinalIgnoreCase)
        || country.Trim().Equals("China", StringComparison.OrdinalIgnoreCase)
            ? CloudRegion.China
            : CloudRegion.Global;

    /// <summary>
    /// Only {"country":{"name":"..."}} yields a value; any other shape or malformed JSON gives null
    /// rather than throwing.
    /// </summary>
    public static string? ParseCountry(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind is JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("country", out var country)
                   && country.ValueKind is JsonValueKind.Object
                   && country.TryGetProperty("name", out var name)
                   && name.ValueKind is JsonValueKind.String
                ? name.GetString()
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Cloud host for a region.</summary>
    public static string CloudHost(CloudRegion region) =>
        region != CloudRegion.China ? "cloud.region-cloud.example" : "cloud-cn.region-cloud.example";
}
