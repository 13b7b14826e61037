// Shared by the https stand-ins (feedback, place, firmware cloud): a server on 127.0.0.1 over https with a
// self-signed certificate made at start and written to <data>/<certificate file>, and the signature check of the
// signed services (place, firmware cloud).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Stubs;

public static class HttpsStub
{
    /// <summary>Starts the server with the routes that map adds; Host is 127.0.0.1:port.</summary>
    public static async Task<(WebApplication App, X509Certificate2 Certificate, string Host)> StartAsync(string dataDir, string certificateFile, int port, Action<WebApplication> map)
    {
        Directory.CreateDirectory(dataDir);
        var cert = MakeCertificate();
        File.WriteAllText(Path.Combine(dataDir, certificateFile), cert.ExportCertificatePem());
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return (app, cert, "127.0.0.1:" + new Uri(app.Urls.First()).Port);
    }

    /// <summary>
    /// "Authorization: DORVIVIA &lt;ak&gt; &lt;hex HMAC-SHA1(sk, METHOD\npath\nbody-md5\ndate\n)&gt;", where secretOf
    /// gives the secret of a known access key and null for any other.
    /// </summary>
    public static bool Signed(HttpContext c, string date, string bodyMd5, Func<string, string?> secretOf)
    {
        var parts = c.Request.Headers.Authorization.ToString().Split(' ');
        if (parts.Length != 3 || parts[0] != "DORVIVIA" || secretOf(parts[1]) is not { } sk || date.Length == 0) return false;
        var expected = Convert.ToHexString(HMACSHA1.HashData(Encoding.UTF8.GetBytes(sk),
            Encoding.UTF8.GetBytes(string.Join("\n", c.Request.Method, c.Request.Path.Value, bodyMd5, date, "")))).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(parts[2]));
    }

    static X509Certificate2 MakeCertificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}
