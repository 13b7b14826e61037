using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using Link.Core.Glasses;

namespace Link.Core.Analytics {

/// <summary>
/// How the hub decides the telemetry endpoint. A Simplified-Chinese system UI decides
/// domestic locally, so the /place lookup is only asked otherwise.
/// </summary>
public sealed class RegionResolver : IDisposable {
    /// <summary>
    /// Case-insensitive: "zh-CN" and any "zh-Hans..." name, such as "zh-Hans-CN", count; "zh-TW"
    /// and "zh-Hant" do not.
    /// </summary>
    public static bool IsSimplifiedChineseUi(string name) =>
        name.Equals("zh-CN", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase);

    /// "CN" or "China" decides domestic; any other country decides international; a body
    /// with no usable country is undecidable (null), same as an unparsable body.
    public static AnalyticsRegion? ParseCountry(string json, out string? country) {
        country = null;
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException) { return null; }
        // The document owns pooled buffers and is disposed on every return path below.
        using (doc) {
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("country", out var c)
                || c.ValueKind != JsonValueKind.Object
                || !c.TryGetProperty("name", out var n)
                || n.ValueKind != JsonValueKind.String)
                return null;
            country = n.GetString();
            // An empty or whitespace name is undecidable, like a missing one, so the caller falls
            // back to domestic.
            if (string.IsNullOrWhiteSpace(country)) return null;
            return country.Equals("CN", StringComparison.OrdinalIgnoreCase)
                || country.Equals("China", StringComparison.OrdinalIgnoreCase)
                    ? AnalyticsRegion.Domestic : AnalyticsRegion.Overseas;
        }
    }

    public static string PlaceUrl => Environment.GetEnvironmentVariable("LIQUID_PLACE_URL") ?? "https://static.place-service.example/place"; // LIQUID_PLACE_URL: a local stand-in
    public const string PlacePath = "/place";
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private readonly (string KeyId, string Secret)? _keys;
    private readonly HttpClient _http;
    private readonly Func<string> _uiLanguage;
    private readonly Func<DateTime> _clock;

    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    public RegionResolver((string KeyId, string Secret)? keys,
                          HttpMessageHandler? handler = null,
                          Func<string>? uiLanguage = null,
                          Func<DateTime>? clock = null) {
        _keys = keys;
        _http = handler == null ? new() : new(handler);
        // The five-second limit keeps the lookup from holding up the region decision; a timeout
        // lands in the catch below as domestic.
        _http.Timeout = Timeout;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DorviviaLiquidHub");
        _uiLanguage = uiLanguage ?? SystemUiLanguage;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// Decide the endpoint AND report how it was decided. Any failure path means
    /// DOMESTIC, and the reason says why.
    public async Task<(AnalyticsRegion Region, string Reason)> ResolveAsync(
            CancellationToken ct = default) {
        string ui;
        // A throwing language source is treated as an empty name, which is not Simplified Chinese,
        // so the lookup still runs.
        try { ui = _uiLanguage(); }
        catch { ui = ""; }
        if (IsSimplifiedChineseUi(ui))
            return (AnalyticsRegion.Domestic,
                    "system UI language " + ui);
        // Without a key pair the request cannot be signed, so no lookup is attempted.
        if (_keys is not var (keyId, secret))
            return (AnalyticsRegion.Domestic,
                    "system UI language " + ui + "; no /place keys, fall back to domestic");

        try {
            var t = _clock();
            // RFC 1123 with the invariant culture, so day and month names stay English
            // whatever the UI language.
            string date = t.ToString("r", CultureInfo.InvariantCulture);
            using var req = new HttpRequestMessage(HttpMethod.Get, PlaceUrl);
            // TryAddWithoutValidation sends the date exactly as formatted; the same string goes
            // into the signature, so both must match.
            req.Headers.TryAddWithoutValidation("Date", date);
            req.Headers.TryAddWithoutValidation("Authorization",
                "DORVIVIA " + keyId + " "
                + FirmwareCloudClient.Sign(secret, "GET", PlacePath, null, date));

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The body is read before the status check but only parsed on success.
            if (!resp.IsSuccessStatusCode)
                return (AnalyticsRegion.Domestic,
                        $"system UI language {ui}; /place HTTP {(int)resp.StatusCode}, fall back to domestic");
            var region = ParseCountry(body, out var country);
            return region is { } r
                ? (r, "system UI language " + ui + "; /place country " + country)
                : (AnalyticsRegion.Domestic,
                   "system UI language " + ui + "; /place has no country, fall back to domestic");
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or OperationCanceledException or IOException) {
            return (AnalyticsRegion.Domestic,
                    $"system UI language {ui}; /place failed ({ex.GetType().Name}), fall back to domestic");
        }
    }

    /// The OS *interface* language (what Windows localizes with), not
    /// CultureInfo.CurrentCulture — a user on zh-CN Windows who formats numbers with en-GB
    /// still sees a Chinese UI, and that is the decision that matters.
    public static string SystemUiLanguage() {
        if (!OperatingSystem.IsWindows())
            return CultureInfo.InstalledUICulture.Name;
        try {
            // The LANGID from Windows maps to a culture; an unknown id falls back to the installed
            // UI culture.
            return CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()).Name;
        } catch (CultureNotFoundException) {
            return CultureInfo.InstalledUICulture.Name;
        }
    }

    public void Dispose() => _http.Dispose();
}
}
