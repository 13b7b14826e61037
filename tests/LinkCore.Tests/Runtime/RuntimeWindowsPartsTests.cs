#pragma warning disable CA1416 // Windows-only parts, run here to see what they give on this platform
using Link.Core.Runtime;
using Xunit;

namespace LinkCore.Tests.Runtime;

/// <summary>The parts that need Windows (the registry, named shared memory, the runtime DLL), followed to what they give here.</summary>
public sealed class RuntimeWindowsPartsTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("runtime").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void SwitcherHelperReportsItsFailureByExitCode()
    {
        var manifest = Path.Combine(dir, "openxr.json");
        File.WriteAllText(manifest, "{}");
        Assert.True(RuntimeSwitcher.IsSwitcherInvocation([RuntimeSwitcher.SetArg, manifest]));
        Assert.False(RuntimeSwitcher.IsSwitcherInvocation(["--other", RuntimeSwitcher.SetArg]));
        Assert.Equal(1, RuntimeSwitcher.Execute([RuntimeSwitcher.SetArg, manifest]));
        Assert.Equal(1, RuntimeSwitcher.Execute([RuntimeSwitcher.SetArg, Path.Combine(dir, "missing.json")]));
        Assert.Equal(1, RuntimeSwitcher.Execute([RuntimeSwitcher.RestoreArg]));
        Assert.Equal(2, RuntimeSwitcher.Execute([RuntimeSwitcher.SetArg]));
    }

    [Fact]
    public async Task ConnectionFailsWithoutARuntimeLibrary()
    {
        var connection = RuntimeConnection.Instance;
        var states = new List<RuntimeConnection.ConnectionState>();
        void Record() => states.Add(connection.State);
        connection.StateChanged += Record;
        try
        {
            var missing = Path.Combine(dir, "missing.json");
            Assert.False(await connection.EnsureAsync(missing, TimeSpan.FromSeconds(10)));
            Assert.Equal((RuntimeConnection.ConnectionState.Failed, $"runtime DLL not found ({missing})"), (connection.State, connection.Error));

            var manifest = Path.Combine(dir, "openxr.json");
            File.WriteAllText(manifest, """{ "runtime": { "library_path": "openxr_dorvivia.dll" } }""");
            File.WriteAllText(Path.Combine(dir, "openxr_dorvivia.dll"), "not a library");
            Assert.False(await connection.EnsureAsync(manifest, TimeSpan.FromSeconds(10)));
            Assert.Equal(RuntimeConnection.ConnectionState.Failed, connection.State);
            Assert.Contains("openxr_dorvivia.dll", connection.Error);
            Assert.Equal([RuntimeConnection.ConnectionState.Connecting, RuntimeConnection.ConnectionState.Failed,
                RuntimeConnection.ConnectionState.Connecting, RuntimeConnection.ConnectionState.Failed], states);
        }
        finally { connection.StateChanged -= Record; }
    }

    [Fact]
    public void SharedMemoryPartsNeedWindows()
    {
        using var recording = new RecordingControl();
        Assert.Throws<PlatformNotSupportedException>(() => recording.Poll());
        using var view = new GlassesViewReader();
        Assert.Throws<PlatformNotSupportedException>(() => view.Poll(out _));
        using var share = new ViewShareControl();
        Assert.Throws<PlatformNotSupportedException>(() => share.Poll(allow: true));
    }
}
