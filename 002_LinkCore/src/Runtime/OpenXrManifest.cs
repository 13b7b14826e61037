namespace Link.Core.Runtime;

/// <summary>
/// OpenXR runtime manifest: the runtime's name and library path, with a relative library
/// path resolved against the manifest's folder.
/// </summary>
public sealed record OpenXrManifest(string Path, string? Name, string? LibraryPath, DorviviaManifestInfo? Dorvivia)
{
    /// <summary>Folder a relative <c>library_path</c> resolves against.</summary>
    public string Directory => System.IO.Path.GetDirectoryName(Path) ?? "";

    public static OpenXrManifest? TryLoad(string path)
    {
        try
        {
            // Any read or parse failure, including a non-string "name" or "library_path" making
            // GetString throw, returns null for the whole manifest.
            if (!File.Exists(path)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            // A manifest without a "runtime" object is treated as no manifest.
            if (!doc.RootElement.TryGetProperty("runtime", out var rt)) return null;
            var name = rt.TryGetProperty("name", out var n) ? n.GetString() : null;
            var lib = rt.TryGetProperty("library_path", out var l) ? l.GetString() : null;
            // A relative library path is resolved against the manifest's own folder. For example,
            // "bin\rt.dll" beside a manifest in C:\xr becomes C:\xr\bin\rt.dll.
            if (lib != null && !System.IO.Path.IsPathRooted(lib))
                lib = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path) ?? "", lib));
            DorviviaManifestInfo? dorvivia = null;
            // A "dorvivia" value that is not an object is ignored, leaving Dorvivia null.
            if (rt.TryGetProperty("dorvivia", out var dorviviaJson) && dorviviaJson.ValueKind == System.Text.Json.JsonValueKind.Object)
                dorvivia = new DorviviaManifestInfo(
                    dorviviaJson.TryGetProperty("version", out var ver) ? ver.GetString() : null,
                    dorviviaJson.TryGetProperty("channel", out var ch) ? ch.GetString() : null);
            return new OpenXrManifest(path, name, lib, dorvivia);
        }
        catch { return null; }
    }
}

/// <summary>The optional <c>dorvivia</c> section of the runtime manifest.</summary>
public sealed record DorviviaManifestInfo(string? Version, string? Channel);

/// <summary>
/// A recording's state: whether it runs, the frames written, when it started, its output
/// path, the last error, and the camera settings.
/// </summary>
public sealed record RecordingStatus(bool Recording, uint Frames, long StartedMs, string? Path, string? Error,
    RecordingCamera Camera = RecordingCamera.Off, CameraMode[]? CameraModes = null, CameraMode? CameraFrame = null);
