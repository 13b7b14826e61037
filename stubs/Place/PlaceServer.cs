// Stand-in for the region "place" services (Link.Core.Analytics.RegionResolver.PlaceUrl and
// Link.Core.Cloud.RegionResolver.PlaceHost), written from what both resolvers send: GET /place with a Date header and
// "Authorization: DORVIVIA <ak> <hex HMAC-SHA1(sk, "GET\n/place\n\n<date>\n")>". A known key with a good signature
// and a date within 15 minutes is answered with the country of the caller's address, {"country":{"name":".."}},
// from the address table it is given; an unknown address gets 404, a bad signature 401.
// Served over https on 127.0.0.1 with a self-signed certificate made at start (Certificate, <data>/place.crt).
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Stubs;

public sealed class PlaceServer : IAsyncDisposable
{
    readonly WebApplication _app;
    readonly IReadOnlyDictionary<string, string> _keys, _countries;

    /// <summary>127.0.0.1:port, the form Cloud's PlaceHost takes; Url is the whole address Analytics' PlaceUrl takes.</summary>
    public string Host { get; }
    public string Url => $"https://{Host}/place";
    public X509Certificate2 Certificate { get; }

    PlaceServer(WebApplication app, string host, X509Certificate2 cert, IReadOnlyDictionary<string, string> keys, IReadOnlyDictionary<string, string> countries)
    { _app = app; Host = host; Certificate = cert; _keys = keys; _countries = countries; }

    /// <param name="keys">access key → secret key.</param>
    /// <param name="countries">caller address (e.g. 127.0.0.1) → country name.</param>
    public static async Task<PlaceServer> StartAsync(string dataDir, IReadOnlyDictionary<string, string> keys, IReadOnlyDictionary<string, string> countries, int port = 0)
    {
        PlaceServer? server = null;
        var (app, cert, host) = await HttpsStub.StartAsync(dataDir, "place.crt", port, a => a.MapGet("/place", (HttpContext c) => server!.PlaceAsync(c)));
        return server = new PlaceServer(app, host, cert, keys, countries);
    }

    Task PlaceAsync(HttpContext c)
    {
        var date = c.Request.Headers.Date.ToString();
        var fresh = DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var at)
                    && (DateTime.UtcNow - at).Duration() <= TimeSpan.FromMinutes(15);
        if (!fresh || !HttpsStub.Signed(c, date, "", _keys.GetValueOrDefault))
        {
            c.Response.StatusCode = 401;
            return c.Response.WriteAsJsonAsync(new { error = "bad signature" });
        }
        var address = c.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "";
        if (!_countries.TryGetValue(address, out var country))
        {
            c.Response.StatusCode = 404;
            return c.Response.WriteAsJsonAsync(new { error = "no place for " + address });
        }
        return c.Response.WriteAsJsonAsync(new { ip = address, country = new { name = country } });
    }

    /// <summary>Ends when the host is told to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => Microsoft.Extensions.Hosting.HostingAbstractionsHostExtensions.WaitForShutdownAsync(_app);

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
