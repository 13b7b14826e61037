using System.Security.Cryptography.X509Certificates;

namespace LinkCore.Tests.Hosts;

/// <summary>The HttpMessageHandler the tests hand in where a stand-in serves https with its own self-signed certificate.</summary>
static class StubTls
{
    public static HttpMessageHandler Trusting(X509Certificate2 certificate) => new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => cert?.GetCertHashString() == certificate.GetCertHashString() },
    };
}
