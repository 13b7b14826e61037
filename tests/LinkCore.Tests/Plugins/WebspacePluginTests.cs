/*
 * Tests WebspacePlugin and WebspaceUpdates against zip packages and browser profile files written
 * to a temporary folder. The steps covered are finding the newest package by its manifest version,
 * installing it over an existing folder, and leaving that folder as it was when a package is
 * rejected. They also cover the path-derived extension id, load state read from the last-used
 * profile's Preferences, update decisions with pruning of older downloads, and the browser lookups
 * run away from Windows.
 */
#pragma warning disable CA1416 // Windows-only parts, run here to see what they give on this platform
using System.IO.Compression;
using System.Text.Json;
using Link.Core.Plugins;
using Link.Core.Updates;
using Xunit;

namespace LinkCore.Tests.Plugins;

public sealed class WebspacePluginTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with its contents.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("webspace").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The manifest is "{}" when version is null, and the script goes under root's xr folder.
    /// </summary>
    string Zip(string name, string? version, string root = "extension/")
    {
        var path = Path.Combine(dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry(root + "manifest.json").Open()))
            w.Write(version is null ? "{}" : $$"""{ "version": "{{version}}" }""");
        using (var w = new StreamWriter(zip.CreateEntry(root + "xr/spread.js").Open())) w.Write("//");
        // The ps1 goes under root with "extension/" removed. For example, root "wrap/extension/"
        // puts it at "wrap/scripts/xr-protocol.ps1".
        using (var w = new StreamWriter(zip.CreateEntry(root.Replace("extension/", "") + "scripts/xr-protocol.ps1").Open())) w.Write("#");
        return path;
    }

    [Fact]
    public void FindsTheNewestPackageAndInstallsItsFiles()
    {
        // The candidates are 1.9.0, 1.10.0 nested under wrap/, a package without a version, a zip
        // without the prefix, and a prefixed file that is not a zip. 1.10.0 must beat 1.9.0, so
        // versions compare as numbers, not as text. The bad entries and the nonexistent folder
        // must not stop the search.
        Zip(WebspacePlugin.PackagePrefix + "-a.zip", "1.9.0");
        var newest = Zip(WebspacePlugin.PackagePrefix + "-b.zip", "1.10.0", "wrap/extension/");
        Zip(WebspacePlugin.PackagePrefix + "-c.zip", null);
        Zip("other.zip", "9.0.0");
        File.WriteAllText(Path.Combine(dir, WebspacePlugin.PackagePrefix + "-d.zip"), "not a zip");

        var package = WebspacePlugin.FindPackage([dir, Path.Combine(dir, "missing")])!;
        Assert.Equal(new PluginPackage(newest, "1.10.0"), package);

        var dest = Path.Combine(dir, "install", "Webspace");
        // Install keeps the logs folder and removes stale.txt. It flattens the wrap/ prefix to
        // extension and scripts, and leaves no Webspace.new folder beside the target.
        Directory.CreateDirectory(Path.Combine(dest, "logs"));
        File.WriteAllText(Path.Combine(dest, "stale.txt"), "");
        WebspacePlugin.InstallFiles(package, dest);
        Assert.Equal(["extension", "logs", "scripts"], Directory.GetFileSystemEntries(dest).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(dest, "extension", "xr", "spread.js")));
        Assert.False(Directory.Exists(Path.Combine(dir, "install", "Webspace.new")));
    }

    [Fact]
    public void ABadPackageLeavesTheInstallAlone()
    {
        var dest = Directory.CreateDirectory(Path.Combine(dir, "Webspace")).FullName;
        File.WriteAllText(Path.Combine(dest, "kept.txt"), "");
        // This zip's root is ext/, so it has no extension folder. InstallFiles throws
        // InvalidDataException and kept.txt stays.
        Assert.Throws<InvalidDataException>(() => WebspacePlugin.InstallFiles(new PluginPackage(Zip("x.zip", "1.0.0", "ext/"), "1.0.0"), dest));
        Assert.True(File.Exists(Path.Combine(dest, "kept.txt")));
    }

    [Fact]
    public void ExtensionIdIsStableForOnePath()
    {
        var id = WebspacePlugin.ExtensionId(dir);
        // The id is 32 letters from a to p. The same folder written through x/.. gives the same
        // id, while a different path gives a different one.
        Assert.Matches("^[a-p]{32}$", id);
        Assert.Equal(id, WebspacePlugin.ExtensionId(Path.Combine(dir, "x", "..")));
        Assert.NotEqual(id, WebspacePlugin.ExtensionId(dir + "2"));
    }

    [Fact]
    public void ReadsThePluginStateFromTheLastUsedProfile()
    {
        var ext = Path.Combine(dir, "ext");
        // A second folder holding the plugin's xr scripts, registered in the profile under another
        // id.
        var copy = Directory.CreateDirectory(Path.Combine(dir, "copy", "xr")).Parent!.FullName;
        File.WriteAllText(Path.Combine(copy, "xr", "spread.js"), ""); File.WriteAllText(Path.Combine(copy, "xr", "sphere.js"), "");
        var data = Directory.CreateDirectory(Path.Combine(dir, "User Data", "Profile 2")).Parent!.FullName;
        // Local State names Profile 2 as last used, so the Preferences of Profile 2 are the ones
        // read.
        File.WriteAllText(Path.Combine(data, "Local State"), """{ "profile": { "last_used": "Profile 2" } }""");
        // The Preferences list the plugin under its path-derived id, with developer mode on and a
        // running version, plus an entry whose path is the copy.
        File.WriteAllText(Path.Combine(data, "Profile 2", "Preferences"), JsonSerializer.Serialize(new
        {
            extensions = new
            {
                ui = new { developer_mode = true },
                settings = new Dictionary<string, object>
                {
                    [WebspacePlugin.ExtensionId(ext)] = new { path = ext, location = 4, service_worker_registration_info = new { version = "1.4.0" } },
                    ["other"] = new { path = copy, location = 4 },
                },
            },
        }));
        var browser = new BrowserInfo(BrowserKind.Chrome, "/bin/false", data, "chrome");

        // The tuple holds developer mode, load state, readability and running version. The other
        // entry's path comes back in OtherCopies.
        Assert.Equal((true, PluginLoad.Loaded, true, "1.4.0"), State(WebspacePlugin.ReadState(browser, ext), out var others));
        Assert.Equal([copy], others);
        // A plugin path with no matching entry is NotLoaded. A user data folder that does not
        // exist makes the state unreadable.
        Assert.Equal(PluginLoad.NotLoaded, WebspacePlugin.ReadState(browser, Path.Combine(dir, "elsewhere")).Load);
        Assert.False(WebspacePlugin.ReadState(browser with { UserDataDir = Path.Combine(dir, "none") }, ext).Readable);
    }

    static (bool, PluginLoad, bool, string?) State(BrowserPluginState s, out IReadOnlyList<string> others)
    { others = s.OtherCopies; return (s.DeveloperMode, s.Load, s.Readable, s.RunningVersion); }

    [Theory]
    [InlineData("[]", PluginLoad.Loaded)]
    [InlineData("[1]", PluginLoad.Disabled)]
    [InlineData("0", PluginLoad.Loaded)]
    [InlineData("8", PluginLoad.Disabled)]
    public void DisableReasonsMarkThePluginDisabled(string reasons, PluginLoad expected)
    {
        // disable_reasons may be a list or a number. An empty list or 0 counts as loaded, and a
        // non-empty list or a non-zero number counts as disabled.
        using var prefs = JsonDocument.Parse($$"""{ "extensions": { "settings": { "{{WebspacePlugin.ExtensionId(dir)}}": { "disable_reasons": {{reasons}} } } } }""");
        Assert.Equal(expected, WebspacePlugin.Evaluate(dir, null, prefs.RootElement).Load);
    }

    [Fact]
    public void DecidesPluginUpdatesAndDropsOldDownloads()
    {
        // The manifest offers webspace 1.5.0 for all platforms, with a 64-character hash field.
        var manifest = UpdateManifest.Parse(Updates.UpdateManifestTests.Manifest("webspace", "1.5.0",
            $$""" "all": { "url": "https://u/{{WebspaceUpdates.FileNameFor("1.5.0")}}", "size": 5, "sha256": "{{new string('d', 64)}}" } """));
        // With versions 1.4.0 and 1.3.0 on hand the verdict is Download. With null and 1.5.0, the
        // offered version is already present, so the verdict is None.
        Assert.Equal(ComponentVerdict.Download, WebspaceUpdates.Decide(manifest, "1.4.0", "1.3.0", _ => null).Verdict);
        Assert.Equal(ComponentVerdict.None, WebspaceUpdates.Decide(manifest, null, "1.5.0", _ => null).Verdict);

        Zip(WebspaceUpdates.FileNameFor("1.3.0"), "1.3.0");
        Zip(WebspaceUpdates.FileNameFor("1.5.0"), "1.5.0");
        Zip(WebspaceUpdates.FileNameFor("x"), null);
        var generation = WebspaceUpdates.Generation;
        // The 1.3.0 file and the one named for version "x" are removed, so the count is 2. Only
        // 1.5.0, which is newer than 1.4.0, remains, and Generation increases.
        Assert.Equal(2, WebspaceUpdates.RemoveNotNewerThan(dir, "1.4.0"));
        Assert.True(WebspaceUpdates.Generation > generation);
        Assert.Equal([WebspaceUpdates.FileNameFor("1.5.0")], Directory.GetFiles(dir).Select(Path.GetFileName));
    }

    [Fact]
    public void BrowsersAreFoundOnlyWhereWindowsKeepsThem()
    {
        // Off Windows no browsers are found and opening the extensions page returns false. The URL
        // is still built from the browser kind alone.
        Assert.Empty(WebspacePlugin.DetectBrowsers());
        Assert.False(WebspacePlugin.OpenExtensionsPage(new BrowserInfo(BrowserKind.Edge, Path.Combine(dir, "msedge.exe"), dir, "edge")));
        Assert.Equal("edge://extensions", WebspacePlugin.ExtensionsUrl(new BrowserInfo(BrowserKind.Edge, "", "", "edge")));
    }
}
