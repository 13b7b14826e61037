/*
 * Persists one in-flight component install as camel-cased JSON in pending.json under a given
 * directory, so Load can read it back later and Evaluate can check whether the installed version
 * has reached the target. Load returns null for a missing or unreadable file, and Clear ignores
 * delete failures.
 */
using System.Text.Json;

namespace Link.Core.Updates;

public sealed record ComponentPending(
    string Component, string Version, string InstallerPath,
    string LogPath, DateTime StartedUtc, UpdatePackage Package,
    Dictionary<string, string> Notes)
{
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string PathIn(string dir) => Path.Combine(dir, "pending.json");

    public void Save(string dir)
    {
        // Creates the folder first, because File.WriteAllText does not create missing directories.
        Directory.CreateDirectory(dir);
        File.WriteAllText(PathIn(dir), JsonSerializer.Serialize(this, s_json));
    }

    public static ComponentPending? Load(string dir)
    {
        try
        {
            var text = File.ReadAllText(PathIn(dir));
            // Uses the same options as Save, so the camel-case property names round-trip.
            return JsonSerializer.Deserialize<ComponentPending>(text, s_json);
        }
        catch { return null; }
    }

    public static void Clear(string dir)
    {
        try { File.Delete(PathIn(dir)); } catch { }
    }

    /// <summary>False with a user-facing reason while the installed version is absent
    /// (null) or older than Version; true once it has reached Version.</summary>
    public (bool Retired, string? Error) Evaluate(string? installedVersion)
        => installedVersion == null || LiquidComponent.Compare(Component, installedVersion, Version) < 0
            ? (false, UpdatePending.UserReason(LogPath))
            : (true, null);
}
