using System.Security.Cryptography;
using System.Text;
using Link.Core.Updates;
using Xunit;

namespace LinkCore.Tests.Updates;

public sealed class UpdateManifestTests
{
    static readonly string Sha = new('a', 64);

    /// <summary>
    /// The extra text lands just before "packages", so it must end in a comma.
    /// </summary>
    internal static byte[] Manifest(string component = "app", string version = "1.2.0", string packages = "", string extra = "")
        => Encoding.UTF8.GetBytes($$"""
        { "schema": "dorvivia-liquid-component/1", "component": "{{component}}", "channel": "beta", "version": "{{version}}",
          "notes": { "en": "Fixes", "zh-CN": "修复" }, {{extra}}
          "packages": { {{packages}} } }
        """);

    /// <summary>
    /// The hash is written in upper case, and Parse hands it back in lower case, as the equality
    /// with Sha shows.
    /// </summary>
    static string Package(string name, string url) => $$""" "{{name}}": { "url": "{{url}}", "size": 10, "sha256": "{{Sha.ToUpperInvariant()}}" } """;

    [Fact]
    public void VerifiesTheSignatureAndPicksThePackageForTheMachine()
    {
        var bytes = Manifest(packages: Package("user", "https://u/full.exe") + "," + Package("dev", "https://u/dev.exe"),
            extra: $$""" "requires": { "runtime": "1.1.1" }, "patches": [ { "from": "1.1.0", {{Package("user", "https://u/patch.exe")}} } ], """);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature is raw r||s (IEEE P1363 fixed fields) in base64, not DER.
        var signature = Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        var pem = key.ExportSubjectPublicKeyInfoPem();

        // Whitespace trailing the signature text is tolerated.
        Assert.True(UpdateManifest.Verify(bytes, signature + "\n", pem));
        // Flipping one bit near the end of the manifest breaks the signature.
        var tampered = (byte[])bytes.Clone(); tampered[^3] ^= 1;
        Assert.False(UpdateManifest.Verify(tampered, signature, pem));
        // A key that cannot be read makes Verify return false rather than throw.
        Assert.False(UpdateManifest.Verify(bytes, signature, "not a key"));

        var m = UpdateManifest.Parse(bytes);
        Assert.Equal(("app", "1.2.0", "beta"), (m.Component, m.Version, m.Channel));
        // A patch is chosen when its "from" equals the installed version and its package kind
        // matches.
        Assert.Equal(new UpdatePackage("https://u/patch.exe", 10, Sha, "1.1.0"), m.PackageFor(false, "1.1.0"));
        Assert.Equal("https://u/full.exe", m.PackageFor(false, "1.1.0", fullOnly: true).Url);
        Assert.Equal("https://u/full.exe", m.PackageFor(false, "1.0.0").Url);
        // The dev package is chosen even though a user patch from 1.1.0 exists.
        Assert.Equal("https://u/dev.exe", m.PackageFor(true, "1.1.0").Url);
        // 1.1.0-5 is below the required 1.1.1, while 1.1.1-2 meets it.
        Assert.Equal([("runtime", "1.1.1")], m.Unmet(c => c == "runtime" ? "1.1.0-5" : null));
        Assert.Empty(m.Unmet(_ => "1.1.1-2"));
        // zh-TW falls back to the zh-CN notes, and an unknown language falls back to English.
        Assert.Equal("修复", m.NotesFor("zh-TW"));
        Assert.Equal("Fixes", m.NotesFor("de"));
    }

    [Theory]
    [InlineData("{ \"schema\": \"other/1\" }")]
    [InlineData("not json")]
    public void RejectsWhatIsNoManifest(string text)
        => Assert.Throws<FormatException>(() => UpdateManifest.Parse(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The app needs three numeric parts, and the runtime scheme rejects a leading "v".
    /// </summary>
    [Theory]
    [InlineData("app", "1.2")]
    [InlineData("runtime", "v1.2.3")]
    public void RejectsAVersionOutsideTheComponentsScheme(string component, string version)
        => Assert.Throws<FormatException>(() => UpdateManifest.Parse(Manifest(component, version)));

    /// <summary>
    /// A zero size and a hash shorter than 64 hex digits each make a package incomplete.
    /// </summary>
    [Fact]
    public void RejectsAnIncompletePackage()
        => Assert.Throws<FormatException>(() => UpdateManifest.Parse(Manifest(packages: """ "user": { "url": "https://u/x", "size": 0, "sha256": "00" } """)));

    [Fact]
    public void ChecksFailWithStableCodes()
    {
        // Codes look inside an AggregateException, and a cancelled request reports as "network".
        Assert.Equal("signature_invalid", UpdateCheckError.Code(new AggregateException(new UpdateIntegrityException("x"))));
        Assert.Equal("bad_manifest", UpdateCheckError.Code(new FormatException()));
        Assert.Equal("http_404", UpdateCheckError.Code(new HttpRequestException(null, null, System.Net.HttpStatusCode.NotFound)));
        Assert.Equal("network", UpdateCheckError.Code(new TaskCanceledException()));
    }
}
