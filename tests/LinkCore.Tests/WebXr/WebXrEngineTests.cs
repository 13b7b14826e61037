using Link.Core;
using Link.Core.WebXr;
using Xunit;

namespace LinkCore.Tests.WebXr;

/// <summary>WebXrHost against the engine stand-in (stubs/WebXrEngine), named by the WebXrEnginePath setting.</summary>
public sealed class WebXrEngineTests : IDisposable
{
    static readonly string Stub = Path.Combine(AppContext.BaseDirectory, "webxr-stub", "dorvivia-webxr");
    readonly string dir = Directory.CreateTempSubdirectory("webxr").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    string Manifest()
    {
        var path = Path.Combine(dir, "runtime.json");
        File.WriteAllText(path, """{ "runtime": { "name": "Test Runtime", "library_path": "openxr_test.so" } }""");
        return path;
    }

    static WebXrEngineCandidate Engine(string? source = "Custom")
        => WebXrEngineLocator.Resolve(new LinkSettings { WebXrEnginePath = Stub, WebXrEngineSource = source })!;

    [Fact]
    public async Task StartsTheEngineWithItsContentUntilStopped()
    {
        var page = Path.Combine(dir, "index.html");
        File.WriteAllText(page, "<html></html>");
        var content = new WebXrContent { Id = "import:x", Title = "x", EntryFile = page };
        var engine = Engine();
        // A custom engine has no app directory of its own.
        Assert.Equal((WebXrEngineSource.Custom, Stub, (string?)null, true), (engine.Source, engine.ExePath, engine.AppDir, engine.Exists));

        // Exited hands over the process exit code.
        using var preview = WebXrHost.Start(engine, Manifest(), content);
        var exited = new TaskCompletionSource<int>();
        preview.Exited += exited.SetResult;
        // The engine must still be running after a second, which shows it waits to be stopped
        // rather than exiting by itself.
        await Task.Delay(1000);
        Assert.True(preview.IsRunning);
        preview.Stop();
        // The bounded wait makes a stop that never ends fail the test instead of hanging it.
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(preview.IsRunning);
    }

    [Fact]
    public async Task EngineWithoutARuntimeManifestEnds()
    {
        // The engine exits with code 1 when the runtime manifest is missing.
        using var preview = WebXrHost.StartBrowser(Engine(), Path.Combine(dir, "missing.json"), "https://127.0.0.1/");
        var exited = new TaskCompletionSource<int>();
        preview.Exited += exited.SetResult;
        Assert.Equal(1, await exited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// The probe returns the engine's JSON as written, with "app" null because no content was
    /// given.
    /// </summary>
    [Fact]
    public async Task ProbeReadsTheEnginesResult()
        => Assert.Equal("""{"runtime":"Test Runtime","library":"openxr_test.so","app":null}""",
            await WebXrHost.ProbeAsync(Engine(), Manifest(), TimeSpan.FromSeconds(20)));

    [Fact]
    public async Task ProbeEndsAtItsTimeoutWhenTheEngineSaysNothing()
    {
        // The script stays silent for 30 seconds, so only the probe's own 1-second timeout can end
        // the wait, and 5 seconds leaves room for slow machines.
        var hang = Path.Combine(dir, "hang.sh");
        File.WriteAllText(hang, "#!/bin/sh\nexec sleep 30\n");
        // The script needs execute permission, and SetUnixFileMode is not supported on Windows.
        File.SetUnixFileMode(hang, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Assert.Null(await WebXrHost.ProbeAsync(new WebXrEngineCandidate(WebXrEngineSource.Custom, hang, null), Manifest(), TimeSpan.FromSeconds(1)));
        Assert.InRange(clock.Elapsed, TimeSpan.Zero, TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void TheNewestDownloadedEngineIsPickedByVersion()
    {
        // Ordering by string would pick "9.0.0", so choosing 10.0.0 shows versions are compared as
        // numbers.
        foreach (var version in new[] { "9.0.0", "10.0.0" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(LinkPaths.WebXrEngineDir, version)).FullName, WebXrEngineLocator.PackagedExeName), "");
        // This writes into the real engine directory, so the finally block removes it.
        try
        {
            var downloaded = Assert.Single(WebXrEngineLocator.Candidates(new LinkSettings()));
            Assert.Equal((WebXrEngineSource.Downloaded, Path.Combine(LinkPaths.WebXrEngineDir, "10.0.0", WebXrEngineLocator.PackagedExeName)), (downloaded.Source, downloaded.ExePath));
        }
        finally { Directory.Delete(LinkPaths.WebXrEngineDir, true); }
    }

    /// <summary>
    /// An unset, unknown or unavailable source falls back to the custom engine because that one
    /// exists.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("Bundled")]
    [InlineData("7")]
    public void FallsBackToAnEngineThatExists(string? source) => Assert.Equal(WebXrEngineSource.Custom, Engine(source).Source);

    [Fact]
    public void NoEngineWhenNoneExists()
    {
        // The custom path does not exist, so Resolve finds nothing even though the host app
        // directory is still listed as a candidate.
        var settings = new LinkSettings { WebXrEnginePath = Path.Combine(dir, "electron.exe") };
        Assert.Equal(WebXrEngineLocator.HostAppDir(), Assert.Single(WebXrEngineLocator.Candidates(settings)).AppDir);
        Assert.Null(WebXrEngineLocator.Resolve(settings));
    }
}
