#pragma warning disable CA1416 // Windows-only parts, run here to see what they give on this platform
using Link.Core.Updates;
using Xunit;

namespace LinkCore.Tests.Updates;

public sealed class ComponentUpdatesTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("components").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    static UpdateManifest Runtime(string version, string requires = "")
        => UpdateManifest.Parse(UpdateManifestTests.Manifest("runtime", version,
            $$""" "all": { "url": "https://u/rt.exe", "size": 5, "sha256": "{{new string('b', 64)}}" } """,
            requires.Length > 0 ? $$""" "requires": { "app": "{{requires}}" }, """ : ""));

    [Fact]
    public void DecidesAComponentUpdate()
    {
        Assert.Equal(ComponentVerdict.Download, ComponentUpdates.Decide(Runtime("1.2.0-4"), [null!, "1.2.0-3"], _ => null).Verdict);
        Assert.Equal(ComponentVerdict.None, ComponentUpdates.Decide(Runtime("1.2.0-4"), ["1.1.0", "1.2.0-4"], _ => null).Verdict);
        var blocked = ComponentUpdates.Decide(Runtime("1.3.0", requires: "2.0.0"), ["1.2.0"], _ => "1.9.9");
        Assert.Equal((ComponentVerdict.NeedsOther, null), (blocked.Verdict, blocked.Package));
        Assert.Equal([("app", "2.0.0")], blocked.Unmet);
        Assert.Equal("https://u/rt.exe", ComponentUpdates.Decide(Runtime("1.3.0", requires: "2.0.0"), ["1.2.0"], _ => "2.0.0").Package!.Url);
    }

    [Fact]
    public void KeepOnlyRemovesOtherComponentFilesOnly()
    {
        foreach (var f in new[] { "liquid.dll", "old-liquid.dll", "new.dll.partial", "keep.dll.partial", "README.txt" })
            File.WriteAllText(Path.Combine(dir, f), "");
        Assert.True(ComponentUpdates.KeepOnly(dir, "keep.dll", ".dll"));
        Assert.Equal(["README.txt", "keep.dll.partial"], Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.False(ComponentUpdates.KeepOnly(Path.Combine(dir, "missing"), null));
    }

    [Fact]
    public void RuntimeInstallersNotNewerThanTheInstalledOneGo()
    {
        foreach (var v in new[] { "1.1.0", "1.2.0-3", "1.2.0-10", "junk" })
            File.WriteAllText(Path.Combine(dir, RuntimeUpdates.FileNameFor(v)), "");
        Assert.Equal(3, RuntimeUpdates.RemoveNotNewerThan(dir, "1.2.0-3"));
        Assert.Equal([RuntimeUpdates.FileNameFor("1.2.0-10")], Directory.GetFiles(dir).Select(Path.GetFileName));
        Assert.Equal(0, RuntimeUpdates.RemoveNotNewerThan(dir, null));
    }
}
