// Stand-in for the account cloud's feedback route (CmsFeedbackTransport's host, or its TestHost when
// DORVIVIA_FEEDBACK_ENV=test), written from what the transport sends: POST /api/v1/system/feedback?source=N with
// "Authorization: DORVIVIA <ak>" and a multipart form of email, issues and file (a zip holding feedback.json).
// Answers {errno, errmsg, data}: errno 0 with data.submit_id for a stored report; 401 for an unknown key, "source ..."
// for a source it does not take, 400 for a form or zip it cannot read; HTTP 413 for a body over its size limit.
// Stored reports go to <data>/<submit_id>.zip and <data>/<submit_id>.json.
// Served over https on 127.0.0.1 with a self-signed certificate made at start (Certificate, <data>/feedback.crt).
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs;

public sealed class FeedbackServer : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly string _ak, _dataDir;
    readonly IReadOnlySet<int> _sources;
    readonly long _maxBytes;
    readonly object _gate = new();
    int _next;

    /// <summary>127.0.0.1:port, the form the transport puts after https://.</summary>
    public string Host { get; }
    public X509Certificate2 Certificate { get; }
    public string DataDir => _dataDir;

    FeedbackServer(WebApplication app, string host, X509Certificate2 cert, string dataDir, string ak, IReadOnlySet<int> sources, long maxBytes)
    { _app = app; Host = host; Certificate = cert; _dataDir = dataDir; _ak = ak; _sources = sources; _maxBytes = maxBytes; }

    public static async Task<FeedbackServer> StartAsync(string dataDir, string ak, IReadOnlySet<int> sources, long maxBytes = 1 << 20, int port = 0)
    {
        FeedbackServer? server = null;
        var (app, cert, host) = await HttpsStub.StartAsync(dataDir, "feedback.crt", port, a => a.MapPost("/api/v1/system/feedback", (HttpContext c) => server!.SubmitAsync(c)));
        return server = new FeedbackServer(app, host, cert, dataDir, ak, sources, maxBytes);
    }

    async Task SubmitAsync(HttpContext c)
    {
        if (c.Request.ContentLength > _maxBytes) { c.Response.StatusCode = 413; return; }
        var auth = c.Request.Headers.Authorization.ToString().Split(' ');
        if (auth.Length != 2 || auth[0] != "DORVIVIA" || auth[1] != _ak) { await Answer(c, 401, "unknown access key"); return; }
        if (!int.TryParse(c.Request.Query["source"], out var source) || !_sources.Contains(source))
        { await Answer(c, 1001, $"source {c.Request.Query["source"]} is not supported"); return; }
        if (!c.Request.HasFormContentType) { await Answer(c, 400, "not a form"); return; }
        var form = await c.Request.ReadFormAsync();
        var file = form.Files.GetFile("file");
        if (file is null || string.IsNullOrWhiteSpace(form["email"]) || string.IsNullOrWhiteSpace(form["issues"]))
        { await Answer(c, 400, "email, issues and file are required"); return; }
        using var zip = new MemoryStream();
        await file.CopyToAsync(zip);
        try
        {
            zip.Position = 0;
            using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
            if (archive.GetEntry("feedback.json") is null) { await Answer(c, 400, "the file holds no feedback.json"); return; }
        }
        catch (InvalidDataException) { await Answer(c, 400, "the file is not a zip"); return; }
        string id;
        lock (_gate)
        {
            id = $"FB-{++_next:D6}";
            File.WriteAllBytes(Path.Combine(_dataDir, id + ".zip"), zip.ToArray());
            File.WriteAllText(Path.Combine(_dataDir, id + ".json"),
                System.Text.Json.JsonSerializer.Serialize(new { email = form["email"].ToString(), issues = form["issues"].ToString(), source, bytes = zip.Length }));
        }
        await c.Response.WriteAsJsonAsync(new { errno = 0, errmsg = "", data = new { submit_id = id } });
    }

    static Task Answer(HttpContext c, int errno, string errmsg) => c.Response.WriteAsJsonAsync(new { errno, errmsg });

    /// <summary>Ends when the host is told to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => Microsoft.Extensions.Hosting.HostingAbstractionsHostExtensions.WaitForShutdownAsync(_app);

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
