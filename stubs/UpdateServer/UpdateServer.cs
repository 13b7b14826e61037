// Stand-in for Link's update server (the code names link.zalrevio.ru). It serves what UpdateService
// asks for: updates/windows.json, its signature updates/windows.json.sig and the installer that the
// manifest names. The manifest pins the installer's size and SHA-256 and is signed with the private
// key update-key.xml kept beside this file; the app ships its public half.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Stubs;

public sealed class UpdateServer : IDisposable
{
    readonly HttpListener listener = new();
    /// <summary>
    /// What is served, by path.
    /// </summary>
    public readonly Dictionary<string, byte[]> Files = [];
    public Uri Address { get; }

    public UpdateServer(int port)
    {
        Address = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Address.ToString());
        listener.Start();
        _ = Serve();
    }

    /// <summary>
    /// Offers the installer as the given build: the installer, and a signed manifest naming its size and SHA-256.
    /// </summary>
    public void Publish(int build, string version, byte[] installer)
    {
        Files["updates/Link-setup.exe"] = installer;
        using var hash = SHA256.Create();
        Sign($"{{\"build\":{build},\"version\":\"{version}\",\"installer\":\"Link-setup.exe\",\"size\":{installer.Length},\"sha256\":\"{BitConverter.ToString(hash.ComputeHash(installer)).Replace("-", "").ToLowerInvariant()}\"}}");
    }

    /// <summary>
    /// Serves the manifest with its signature: base64 RSA PKCS#1 SHA-256 of the manifest bytes.
    /// </summary>
    public void Sign(string manifest)
    {
        var bytes = Encoding.UTF8.GetBytes(manifest);
        using var rsa = RSA.Create();
        rsa.FromXmlString(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-key.xml")));
        Files["updates/windows.json"] = bytes;
        Files["updates/windows.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var response = context.Response;
            var path = context.Request.Url!.AbsolutePath.TrimStart('/');
            if (Files.TryGetValue(path, out var body)) { response.ContentLength64 = body.Length; await response.OutputStream.WriteAsync(body, 0, body.Length); }
            else response.StatusCode = 404;
            Console.WriteLine($"{context.Request.HttpMethod} /{path} {response.StatusCode}");
        }
    }

    public void Dispose() => listener.Close();
}
