/*
 * Tests RuntimeRegistry.Read over registry values held in a TestDeviceHost and OpenXR manifests
 * written to a temporary folder. It also tests the static helpers OpenXrManifest.TryLoad,
 * RuntimeIdentity vendor and version parsing, and CameraMode.Parse.
 */
using Link.Core.Runtime;
using LinkCore.Tests.Hosts;
using Xunit;

namespace LinkCore.Tests.Runtime;

public sealed class RuntimeRegistryTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("openxr").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Writes openxr.json into its own subfolder and returns its full path.
    /// </summary>
    string Manifest(string folder, string body)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, folder)).FullName, "openxr.json");
        File.WriteAllText(path, body);
        return path;
    }

    [Fact]
    public void ListsAndIdentifiesTheRuntimesThroughTheHost()
    {
        var liquid = Manifest("liquid", """{ "runtime": { "name": "Liquid", "library_path": "bin/openxr_dorvivia.dll" } }""");
        // VERSION.txt beside the manifest supplies the version reported for this runtime.
        File.WriteAllText(Path.Combine(dir, "liquid", "VERSION.txt"), "DORVIVIA Liquid\nVersion: v5.3.7-3-g612fd6e\n");
        var steam = Manifest("SteamVR", """{ "runtime": { "name": "SteamVR", "library_path": "C:/steam/vrclient.dll" } }""");
        var odd = Manifest("odd", """{ "runtime": { "name": "Odd", "library_path": "x.dll" } }""");
        var host = new TestDeviceHost();
        // The active path is padded with spaces, yet it still matches the steam manifest.
        host.Registry[RuntimeRegistry.KhronosKey] = new() { ["ActiveRuntime"] = " " + steam + " " };
        // Available runtimes are value names. The blank name yields no runtime.
        host.Registry[RuntimeRegistry.AvailableRuntimesKey] = new() { [liquid] = "0", [odd] = "0", [" "] = "0" };
        host.Registry[RuntimeRegistry.DorviviaKey] = new() { [RuntimeRegistry.PreviousActiveValue] = liquid };

        var snapshot = new RuntimeRegistry(host).Read();
        // Registered runtimes come in listed order, followed by the active one, which is active
        // but not registered.
        Assert.Equal([(liquid, RuntimeVendor.Dorvivia, "v5.3.7-3-g612fd6e", false, true), (odd, RuntimeVendor.Unknown, null, false, true), (steam, RuntimeVendor.SteamVR, null, true, false)],
            snapshot.Runtimes.Select(r => (r.ManifestPath, r.Vendor, r.Version, r.IsActive, r.IsRegistered)));
        Assert.Equal((steam, liquid, false), (snapshot.ActiveManifestPath, snapshot.PreviousActiveManifestPath, snapshot.DorviviaIsActive));
        Assert.Equal(("DORVIVIA Liquid", "SteamVR", "Odd"), (snapshot.Dorvivia!.DisplayName, snapshot.Active!.DisplayName, snapshot.Runtimes[1].DisplayName));
        // The service path is built in the folder of the relative library_path, resolved from the
        // manifest's folder. No such file exists, so ServiceExists is false.
        Assert.Equal(Path.Combine(dir, "liquid", "bin", "dorvivia-service.exe"), snapshot.Dorvivia.ServiceExePath);
        Assert.False(snapshot.Dorvivia.ServiceExists);
    }

    [Fact]
    public void NoRuntimesWhenNothingIsRegistered()
    {
        var snapshot = new RuntimeRegistry(new TestDeviceHost()).Read();
        Assert.Empty(snapshot.Runtimes);
        Assert.Null(snapshot.Dorvivia);
    }

    [Fact]
    public void ReadsARuntimeManifest()
    {
        var path = Manifest("m", """{ "runtime": { "name": "Liquid", "library_path": "../lib/rt.dll", "dorvivia": { "version": "5.4.0", "channel": "beta" } } }""");
        // "../lib/rt.dll" resolves against folder m to dir/lib/rt.dll. The nested block gives
        // version and channel.
        Assert.Equal(new OpenXrManifest(path, "Liquid", Path.Combine(dir, "lib", "rt.dll"), new DorviviaManifestInfo("5.4.0", "beta")), OpenXrManifest.TryLoad(path));
        // A non-string name, a manifest without a runtime object, or a nonexistent file all give
        // null.
        Assert.Null(OpenXrManifest.TryLoad(Manifest("n", """{ "runtime": { "name": 5 } }""")));
        Assert.Null(OpenXrManifest.TryLoad(Manifest("o", """{ "name": "x" }""")));
        Assert.Null(OpenXrManifest.TryLoad(Path.Combine(dir, "missing.json")));
    }

    /// <summary>
    /// The same name, Monado, identifies differently by library: openxr_monado.dll as
    /// RuntimeVendor.Dorvivia and libopenxr_monado.so as Monado.
    /// </summary>
    [Theory]
    [InlineData("Oculus", "C:/Program Files/Oculus/Support/oculus-runtime/LibOVRRT64_1.dll", RuntimeVendor.Meta)]
    [InlineData("Windows Mixed Reality Runtime", "MixedRealityRuntime.dll", RuntimeVendor.WindowsMixedReality)]
    [InlineData("Varjo", "VarjoRuntime.dll", RuntimeVendor.Varjo)]
    [InlineData("PICO", "pico_runtime.dll", RuntimeVendor.Pico)]
    [InlineData("Monado", "openxr_monado.dll", RuntimeVendor.Dorvivia)]
    [InlineData("Monado", "libopenxr_monado.so", RuntimeVendor.Monado)]
    public void IdentifiesTheVendor(string name, string library, RuntimeVendor vendor)
        => Assert.Equal(vendor, RuntimeIdentity.Identify(new OpenXrManifest(Path.Combine(dir, "m.json"), name, library, null), null));

    /// <summary>
    /// "v5.3.7-3-g612fd6e" gives 3 commits and sortable 5.3.7.3. Plain "5.3.7" gives 0 and 5.3.7.0.
    /// Non-numeric text gives null for both.
    /// </summary>
    [Theory]
    [InlineData("v5.3.7-3-g612fd6e", 3, "5.3.7.3")]
    [InlineData("5.3.7", 0, "5.3.7.0")]
    [InlineData("five", null, null)]
    public void ReadsRuntimeBuildVersions(string describe, int? commits, string? sortable)
    {
        Assert.Equal(commits, RuntimeIdentity.CommitCount(describe));
        Assert.Equal(sortable, RuntimeIdentity.SortableVersion(describe)?.ToString());
    }

    /// <summary>
    /// Only WIDTHxHEIGHT with two positive parts parses. A single number, three parts, a zero width
    /// or null give null.
    /// </summary>
    [Theory]
    [InlineData("1280x720", 1280u, 720u)]
    [InlineData("1280", 0u, 0u)]
    [InlineData("1x2x3", 0u, 0u)]
    [InlineData("0x720", 0u, 0u)]
    [InlineData(null, 0u, 0u)]
    public void ParsesTheCameraMode(string? text, uint width, uint height)
    {
        var mode = CameraMode.Parse(text);
        Assert.Equal(width == 0 ? null : new CameraMode(width, height), mode);
        // A parsed mode prints back exactly as its input text.
        if (mode is not null) Assert.Equal(text, mode.ToString());
    }
}
