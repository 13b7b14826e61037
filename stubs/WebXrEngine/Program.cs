// Stand-in for the WebXR engine (the packaged Electron build dorvivia-webxr.exe, or electron.exe with Link's webxr-host
// app dir) that WebXrHost starts. Started the way WebXrHost starts it: the OpenXR runtime manifest in XR_RUNTIME_JSON,
// the page in WEBXR_CONTENT (optional), the app path (a directory, or probe-main.js) as the only optional argument.
// It checks them, says what it shows on which runtime, and runs until it is stopped. With WEBXR_PROBE=1 it prints
// PROBE_RESULT_JSON=<what it found> and ends. Anything it cannot use ends it with exit code 1 and the reason on stderr.
using System.Text.Json;

try
{
    if (args.Length > 1) throw new ArgumentException("usage: dorvivia-webxr [app-path]");
    if (args.Length == 1 && !Directory.Exists(args[0]) && !(args[0].EndsWith(".js") && File.Exists(args[0])))
        throw new ArgumentException("app path not found: " + args[0]);

    var manifestPath = Environment.GetEnvironmentVariable("XR_RUNTIME_JSON");
    if (string.IsNullOrWhiteSpace(manifestPath) || !File.Exists(manifestPath)) throw new ArgumentException("XR_RUNTIME_JSON names no runtime manifest: " + manifestPath);
    using var manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
    if (!manifest.RootElement.TryGetProperty("runtime", out var runtime) || !runtime.TryGetProperty("library_path", out var library))
        throw new ArgumentException("not an OpenXR runtime manifest: " + manifestPath);
    var name = runtime.TryGetProperty("name", out var n) ? n.GetString() : Path.GetFileName(manifestPath);

    var content = Environment.GetEnvironmentVariable("WEBXR_CONTENT");
    if (content is not null)
    {
        if (!Uri.TryCreate(content, UriKind.Absolute, out var uri)) throw new ArgumentException("WEBXR_CONTENT is no URL: " + content);
        if (uri.IsFile && !File.Exists(uri.LocalPath)) throw new ArgumentException("page not found: " + uri.LocalPath);
    }

    if (Environment.GetEnvironmentVariable("WEBXR_PROBE") == "1")
    {
        Console.WriteLine("probing " + name);
        Console.WriteLine("PROBE_RESULT_JSON=" + JsonSerializer.Serialize(new { runtime = name, library = library.GetString(), app = args.FirstOrDefault() }));
        return 0;
    }
    Console.WriteLine($"webxr engine stand-in: showing {content ?? "its start page"} on {name}");
}
catch (Exception e) when (e is ArgumentException or IOException or JsonException or InvalidOperationException)
{
    Console.Error.WriteLine("webxr engine stand-in: " + e.Message);
    return 1;
}
Thread.Sleep(Timeout.Infinite);
return 0;
