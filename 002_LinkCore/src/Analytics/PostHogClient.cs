using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using static Link.Core.Analytics.SendOutcome;

namespace Link.Core.Analytics {

/// <summary>
/// PostHog batch capture. The project key travels only in the request body, never in a
/// URL or a log; nothing here logs it.
/// </summary>
public sealed class PostHogClient : IDisposable {
    /// <summary>
    /// One client per instance holds the connection pool for every batch; Dispose releases it.
    /// </summary>
    readonly HttpClient _http;

    public PostHogClient(HttpMessageHandler? handler = null) {
        _http = handler == null ? new() : new(handler);
        // A request slower than 20 seconds surfaces as a TaskCanceledException that SendAsync
        // reports as Retry.
        _http.Timeout = TimeSpan.FromSeconds(20);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DorviviaLiquidHub");
    }

    /// one batch body -> { api_key, historical_migration: false, sent_at, batch: [...] }
    public static string BuildBody(string apiKey, string distinctId,
                                   IEnumerable<AnalyticsEvent> events,
                                   DateTime sentAtUtc) {
        var batch = new JsonArray();
        foreach (var e in events)
            batch.Add((JsonNode)new JsonObject {
                ["event"] = e.Event,
                ["distinct_id"] = distinctId,
                ["timestamp"] = e.TimestampUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                ["uuid"] = e.Uuid,
                ["properties"] = e.Properties.DeepClone(),
            });
        var root = new JsonObject {
            ["api_key"] = apiKey,
            ["historical_migration"] = false,
            ["sent_at"] = sentAtUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            ["batch"] = batch,
        };
        // All events share the caller's distinctId; the per-event uuid lets a resent batch be
        // deduplicated.
        return root.ToJsonString();
    }

    /// POST the batch. Verdict table:
    ///   2xx                             Ok    advance the cursor
    ///   429, 5xx                        Retry keep the batch, back off, try later
    ///   4xx otherwise, incl. 401        Drop  a request-shape bug — the batch is never retried
    ///   network / timeout               Retry
    public async Task<(SendOutcome Outcome, string Detail)> SendAsync(
            string host, string apiKey, string distinctId,
            IReadOnlyList<AnalyticsEvent> events,
            DateTime sentAtUtc, CancellationToken ct) {
        try {
            var body = BuildBody(apiKey, distinctId, events, sentAtUtc);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await _http.PostAsync(host.TrimEnd('/') + "/batch/", content, ct)
                                        .ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode) return (Ok, code.ToString());
            // Checked before reading the body, so a throttled or failing server costs no extra
            // read.
            if (resp.StatusCode == HttpStatusCode.TooManyRequests || code >= 500)
                return (Retry, code.ToString());
            // carries the server's error text — for diagnostics, never for retry
            string text = "";
            // Reading the error text may itself fail; the Drop verdict must still be returned.
            try { text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
            catch { /* best effort */ }
            // The server text is cut to 200 characters, so a large error page does not bloat the
            // detail string.
            return (Drop, $"{code} {Truncate(text, 200)}");
        } catch (HttpRequestException ex) {
            return (Retry, ex.Message);
        } catch (TaskCanceledException) when (!ct.IsCancellationRequested) {
            return (Retry, "timeout");
        }
    }

    static string Truncate(string s, int n) => s.Length <= n ? s : s[..n];

    public void Dispose() => _http.Dispose();
}
}
