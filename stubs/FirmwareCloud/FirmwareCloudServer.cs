// Stand-in for the glasses firmware cloud (the hosts in FirmwareCloudClient.Hosts), written from what the client sends:
// POST /api/v1/system/firmwarelist lists the releases of the asked pid, POST /api/v1/alog takes an update report. Both
// check the client's "DORVIVIA <ak> <hex HMAC-SHA1>" signature over METHOD\npath\nbody-md5\nWeb-Date\n with the keys
// from DORVIVIA_FW_AK / DORVIVIA_FW_SK (reports: DORVIVIA_FW_REPORT_AK / _SK when both are set). Releases come from
// <data>/releases.json; accepted reports are appended to <data>/alog.jsonl. Served over https on 127.0.0.1 with a
// self-signed certificate made at start and written to <data>/cloud.crt.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Stubs;

namespace FirmwareCloud;

public sealed class FirmwareCloudServer : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly string _dataDir;
    readonly (string Ak, string Sk) _keys, _reportKeys;
    readonly object _gate = new();

    /// <summary>host:port, the form FirmwareCloudClient puts after https://.</summary>
    public string Host { get; }
    public X509Certificate2 Certificate { get; }
    public string ReleasesPath => Path.Combine(_dataDir, "releases.json");
    public string ReportsPath => Path.Combine(_dataDir, "alog.jsonl");

    FirmwareCloudServer(WebApplication app, string dataDir, X509Certificate2 cert, string host)
    {
        _app = app; _dataDir = dataDir; Certificate = cert; Host = host;
        _keys = (Env("DORVIVIA_FW_AK") ?? throw new InvalidOperationException("DORVIVIA_FW_AK is not set"),
                 Env("DORVIVIA_FW_SK") ?? throw new InvalidOperationException("DORVIVIA_FW_SK is not set"));
        _reportKeys = Env("DORVIVIA_FW_REPORT_AK") is { } rak && Env("DORVIVIA_FW_REPORT_SK") is { } rsk ? (rak, rsk) : _keys;
    }

    static string? Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;

    public static async Task<FirmwareCloudServer> StartAsync(string dataDir, int port = 0)
    {
        FirmwareCloudServer? server = null;
        var (app, cert, host) = await HttpsStub.StartAsync(dataDir, "cloud.crt", port, a =>
        {
            a.MapPost("/api/v1/system/firmwarelist", (HttpContext c) => server!.ListAsync(c));
            a.MapPost("/api/v1/alog", (HttpContext c) => server!.ReportAsync(c));
        });
        return server = new FirmwareCloudServer(app, dataDir, cert, host);
    }

    async Task ListAsync(HttpContext c)
    {
        var body = await ReadBody(c);
        if (!Signed(c, body, _keys)) { await Reply(c, 401, new JsonObject { ["errno"] = 401, ["errmsg"] = "bad signature" }); return; }
        int pid;
        try { pid = JsonNode.Parse(body)!["pid"]!.GetValue<int>(); }
        catch (Exception e) when (e is JsonException or NullReferenceException or InvalidOperationException or FormatException)
        { await Reply(c, 400, new JsonObject { ["errno"] = 400, ["errmsg"] = "no pid" }); return; }

        var releases = new List<JsonObject>();
        lock (_gate)
            if (File.Exists(ReleasesPath))
                foreach (var r in JsonNode.Parse(File.ReadAllText(ReleasesPath))!.AsArray())
                    if (r is JsonObject o && o["pid"]?.GetValue<int>() == pid && o["verName"] is not null)
                        releases.Add((JsonObject)o.DeepClone());
        // Newest first; the newest one is the latest.
        releases.Sort((a, b) => CompareVersions((string)b["verName"]!, (string)a["verName"]!));
        for (var i = 0; i < releases.Count; i++) { releases[i].Remove("pid"); releases[i]["isLatest"] = i == 0 ? 1 : 0; }
        await Reply(c, 200, new JsonObject { ["errno"] = 0, ["data"] = new JsonArray([.. releases]) });
    }

    async Task ReportAsync(HttpContext c)
    {
        var body = await ReadBody(c);
        if (!Signed(c, body, _reportKeys)) { await Reply(c, 401, new JsonObject { ["errno"] = 401, ["errmsg"] = "bad signature" }); return; }
        JsonNode? data;
        try { data = JsonNode.Parse(body)?["data"]; }
        catch (JsonException) { data = null; }
        if (data?["type"] is null || data["info"] is not JsonObject)
        { await Reply(c, 400, new JsonObject { ["errno"] = 400, ["errmsg"] = "no data.type / data.info" }); return; }
        var line = new JsonObject
        {
            ["clientId"] = c.Request.Headers["client-id"].ToString(),
            ["receivedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["data"] = data.DeepClone(),
        };
        lock (_gate) File.AppendAllText(ReportsPath, line.ToJsonString() + "\n");
        await Reply(c, 200, new JsonObject { ["errno"] = 0 });
    }

    static async Task<byte[]> ReadBody(HttpContext c)
    {
        using var ms = new MemoryStream();
        await c.Request.Body.CopyToAsync(ms);
        return ms.ToArray();
    }

    static bool Signed(HttpContext c, byte[] body, (string Ak, string Sk) keys)
        => HttpsStub.Signed(c, c.Request.Headers["Web-Date"].ToString(),
            body.Length > 0 ? Convert.ToHexString(MD5.HashData(body)).ToLowerInvariant() : "", ak => ak == keys.Ak ? keys.Sk : null);

    static Task Reply(HttpContext c, int status, JsonObject json)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        return c.Response.WriteAsync(json.ToJsonString());
    }

    /// <summary>Versions such as 09.1.02.006_20261028 compare by their numbers in turn.</summary>
    static int CompareVersions(string a, string b)
    {
        var x = a.Split('.', '_', '-'); var y = b.Split('.', '_', '-');
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long.TryParse(i < x.Length ? x[i] : "0", out var p); long.TryParse(i < y.Length ? y[i] : "0", out var q);
            if (p != q) return p.CompareTo(q);
        }
        return 0;
    }

    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); Certificate.Dispose(); }
}
