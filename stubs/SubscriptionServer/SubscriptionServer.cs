// Stand-in for a subscription server: any https URL the user adds. It serves the files of a folder
// over https on 127.0.0.1 (GET /<name> gives the file <folder>/<name>), with the certificate
// tls/server.crt that the local CA made by .ci/run signs, so the app's https checks run unchanged. Its address
// names localhost (Mono checks a certificate's DNS names, not its IP addresses).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Stubs;

public sealed class SubscriptionServer : IDisposable
{
    readonly TcpListener listener;
    readonly X509Certificate2 certificate;
    readonly string folder;
    public Uri Address { get; }

    /// <summary>tls: the folder holding server.crt and server.key; port 0 picks a free port.</summary>
    public SubscriptionServer(string folder, string tls, int port = 0)
    {
        this.folder = Path.GetFullPath(folder);
        certificate = X509Certificate2.CreateFromPemFile(Path.Combine(tls, "server.crt"), Path.Combine(tls, "server.key"));
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Address = new Uri($"https://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        _ = Serve();
    }

    async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Answer(client);
        }
    }

    async Task Answer(TcpClient client)
    {
        using (client)
        try
        {
            using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(certificate);
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 16384 && await tls.ReadAsync(one) == 1) head.Append((char)one[0]);
            var path = head.ToString().Split(' ') is { Length: > 1 } parts ? Uri.UnescapeDataString(parts[1].Split('?')[0]).TrimStart('/') : "";
            var file = Path.GetFullPath(Path.Combine(folder, path));
            var found = file.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(file);
            var body = found ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("not found");
            await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await tls.WriteAsync(body);
            Console.WriteLine($"GET /{path} {(found ? 200 : 404)}");
        }
        catch (Exception error) when (error is IOException or System.Security.Authentication.AuthenticationException) { Console.WriteLine("connection failed: " + error.Message); }
    }

    public void Dispose() { listener.Stop(); certificate.Dispose(); }
}
