using System.Text;
using Link.Core;
using Stubs;
using Xunit;

namespace LinkCore.Tests;

/// <summary>
/// SubscriptionClient against the subscription server stand-in, whose certificate the local CA
/// that .ci/run installs signs.
/// </summary>
public sealed class SubscriptionClientTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("link-subscriptions-").FullName;
    readonly SubscriptionServer server;

    public SubscriptionClientTests()
    {
        var tls = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(tls, "stubs", "SubscriptionServer", "tls"))) tls = Path.GetDirectoryName(tls)!;
        server = new SubscriptionServer(folder, Path.Combine(tls, "stubs", "SubscriptionServer", "tls"));
    }

    public void Dispose() { server.Dispose(); Directory.Delete(folder, true); }

    [Fact]
    public async Task A_subscription_url_gives_its_base64_list_of_profiles()
    {
        var links = "vless://6f1c2b9e-4d3a-4f5e-9a8b-7c6d5e4f3a21@a.example:443#A\ntrojan://secret@b.example:443#B\nss://YWVzLTI1Ni1nY206cGFzcw@c.example:8388#C\n";
        File.WriteAllText(Path.Combine(folder, "sub"), Convert.ToBase64String(Encoding.UTF8.GetBytes(links)));
        var text = await SubscriptionClient.Fetch("\u200B " + server.Address + "sub\n");
        Assert.Equal(["A", "B", "C"], Profiles.Parse(text).Select(p => p.Name));
    }

    [Theory]
    [InlineData("http://127.0.0.1/sub")]
    [InlineData("https://user:password@127.0.0.1/sub")]
    [InlineData("not a url")]
    public async Task Only_https_urls_without_a_user_and_password_are_fetched(string url) =>
        Assert.Contains("HTTPS-ссылка без логина и пароля", (await Assert.ThrowsAsync<ProfileImportException>(() => SubscriptionClient.Fetch(url))).Message);

    [Fact]
    public async Task A_server_error_names_its_status() =>
        Assert.Contains("HTTP 404", (await Assert.ThrowsAsync<ProfileImportException>(() => SubscriptionClient.Fetch(server.Address + "missing"))).Message);
}
