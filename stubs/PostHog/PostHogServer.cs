// Stand-in for the PostHog batch capture endpoint (AnalyticsEndpoints' hosts), written from what PostHogClient sends:
// POST /batch/ with { api_key, historical_migration, sent_at, batch: [{ event, distinct_id, timestamp, uuid, properties }] }.
// A key that is not one of the project keys answers 401, a malformed body 400; accepted events are appended to <data>/events.jsonl once per uuid, so a resent batch is not stored twice.
// Plain http on 127.0.0.1: AnalyticsEndpoints takes the scheme with the host.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs;

public sealed class PostHogServer : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly HashSet<string> _keys;
    readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    readonly object _gate = new();

    /// <summary>http://127.0.0.1:port, the form AnalyticsEndpoints holds as a host.</summary>
    public string Address { get; }
    public string EventsPath { get; }

    PostHogServer(WebApplication app, string address, string dataDir, IEnumerable<string> keys)
    { _app = app; Address = address; EventsPath = Path.Combine(dataDir, "events.jsonl"); _keys = keys.ToHashSet(StringComparer.Ordinal); }

    public static async Task<PostHogServer> StartAsync(string dataDir, IEnumerable<string> projectKeys, int port = 0)
    {
        Directory.CreateDirectory(dataDir);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port));
        var app = builder.Build();
        PostHogServer? server = null;
        app.MapPost("/batch/", (HttpContext c) => server!.BatchAsync(c));
        await app.StartAsync();
        server = new PostHogServer(app, "http://127.0.0.1:" + new Uri(app.Urls.First()).Port, dataDir, projectKeys);
        return server;
    }

    /// <summary>The events stored so far, oldest first.</summary>
    public IReadOnlyList<JsonObject> Events()
    {
        lock (_gate)
            return File.Exists(EventsPath) ? File.ReadAllLines(EventsPath).Select(l => JsonNode.Parse(l)!.AsObject()).ToList() : [];
    }

    async Task BatchAsync(HttpContext c)
    {
        JsonObject? body;
        try { body = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonObject; }
        catch (System.Text.Json.JsonException) { body = null; }
        if (body?["batch"] is not JsonArray batch || batch.Any(e => e is not JsonObject o || o["event"] is null || o["distinct_id"] is null
                || !Guid.TryParse((string?)o["uuid"], out _) || !DateTime.TryParse((string?)o["timestamp"], out _)))
        { await Reply(c, 400, "invalid_request", "batch must hold events with event, distinct_id, uuid and timestamp"); return; }
        if ((string?)body["api_key"] is not { } key || !_keys.Contains(key))
        { await Reply(c, 401, "authentication_error", "project api key invalid"); return; }
        lock (_gate)
        {
            var fresh = batch.Select(e => e!.AsObject()).Where(e => _seen.Add((string)e["uuid"]!)).Select(e => e.ToJsonString());
            File.AppendAllLines(EventsPath, fresh);
        }
        await c.Response.WriteAsJsonAsync(new { status = "Ok" });
    }

    static Task Reply(HttpContext c, int status, string type, string detail)
    {
        c.Response.StatusCode = status;
        return c.Response.WriteAsJsonAsync(new { type, detail });
    }

    /// <summary>Ends when the host is told to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => Microsoft.Extensions.Hosting.HostingAbstractionsHostExtensions.WaitForShutdownAsync(_app);

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
