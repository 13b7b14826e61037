using Link.Core.Updates;
using Xunit;

namespace LinkCore.Tests.Updates;

public sealed class UpdateConfigTests : IDisposable
{
    const string Pem = "-----BEGIN PUBLIC KEY-----\nAAAA\n-----END PUBLIC KEY-----";
    readonly string dir = Directory.CreateTempSubdirectory("updcfg").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void FileConfigGivesTheFeedsAndTheirUrls()
    {
        File.WriteAllText(Path.Combine(dir, UpdateConfig.FileName), """
            { "feed": "https://feed.example/", "publicKey": "KEY", "channel": "stable",
              "mirrors": ["https://m.example", "https://FEED.example", "ftp://x", 5, "https://m.example/"] }
            """);
        // The lookup throws if called, so a readable config file means the environment is never
        // consulted.
        var c = UpdateConfig.Load(dir, _ => throw new InvalidOperationException("the file wins"))!;
        Assert.True(c.CanInstall);
        // Mirrors follow the feed. Non-http entries, non-strings and repeats are dropped, where a
        // repeat ignores case and a trailing slash, and the first spelling is kept.
        Assert.Equal(["https://feed.example/", "https://m.example"], c.Feeds);
        // Each URL is the feed plus windows/<component>/<channel>/manifest.json, and the signature
        // adds ".sig".
        Assert.Equal("https://feed.example/windows/app/stable/manifest.json", c.ManifestUrl!.ToString());
        Assert.Equal("https://feed.example/windows/app/stable/manifest.json.sig", c.SignatureUrl!.ToString());
        Assert.Equal(["https://feed.example/windows/runtime/stable/manifest.json", "https://m.example/windows/runtime/stable/manifest.json"],
            c.ManifestUrlsFor("runtime").Select(u => u.ToString()));
    }

    [Fact]
    public void EnvironmentConfigNeedsFeedAndKey()
    {
        var env = new Dictionary<string, string?> { ["LIQUID_UPDATE_FEED"] = "http://127.0.0.1:9/", ["LIQUID_UPDATE_KEY"] = Pem,
            ["LIQUID_UPDATE_CHANNEL"] = "bad channel!", ["LIQUID_UPDATE_MIRRORS"] = "http://127.0.0.2/; ;http://127.0.0.1:9" };
        var c = UpdateConfig.Load(dir, k => env.GetValueOrDefault(k))!;
        // An environment config cannot install, and a channel that fails the name check falls back
        // to the default.
        Assert.Equal((false, "environment", UpdateConfig.DefaultChannel, Pem), (c.CanInstall, c.Source, c.Channel, c.PublicKeyPem));
        // Mirrors split on ';'. The blank entry goes, and so does the one equal to the feed apart
        // from its trailing slash.
        Assert.Equal(["http://127.0.0.2/"], c.Mirrors);

        // The key variable may also name a PEM file, whose trailing newline is not kept.
        File.WriteAllText(Path.Combine(dir, "key.pem"), Pem + "\n");
        env["LIQUID_UPDATE_KEY"] = Path.Combine(dir, "key.pem");
        Assert.Equal(Pem, UpdateConfig.Load(dir, k => env.GetValueOrDefault(k))!.PublicKeyPem);
        env["LIQUID_UPDATE_KEY"] = null;
        // A feed without a key yields no config at all.
        Assert.Null(UpdateConfig.Load(dir, k => env.GetValueOrDefault(k)));
    }

    [Fact]
    public void MalformedFileDisablesUpdates()
    {
        File.WriteAllText(Path.Combine(dir, UpdateConfig.FileName), """{ "feed": "file:///x", "publicKey": "KEY" }""");
        // A file with a non-http feed disables updates, even though the environment would answer
        // every key.
        Assert.Null(UpdateConfig.Load(dir, _ => "http://127.0.0.1/"));
    }
}
