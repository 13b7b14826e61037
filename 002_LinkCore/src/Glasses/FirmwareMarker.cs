using System.Text.Json;
using System.Text.Json.Serialization;

namespace Link.Core.Glasses;

/* Persistent intent for an in-flight firmware update.
 *
 * The marker lets a post-replug state be attributed to the update that was
 * started, rather than read as an unrelated device state.
 *
 * Path: Link's own data directory, Firmware\update.json. Written atomically
 * through a .tmp file:
 *   flashing       : { "pid": ..., "from": "...", "target": "...", "targetDp": null,
 *                      "peripheral": false, "source": "...", "state": "flashing",
 *                      "startedUtc": "...", "attempts": 1 }
 *   pending replug : { "pid": ..., ..., "state": "pending-replug", ... } */
public sealed record FirmwareMarker(
    int Pid,
    string From,
    string Target,
    string? TargetDp,
    bool Peripheral,
    string Source,
    string State,
    DateTime StartedUtc,
    int Attempts = 1)
{
    public const string Flashing = "flashing";
    public const string PendingReplug = "pending-replug";

    public static string DefaultPath => System.IO.Path.Combine(
        LinkPaths.LinkDataDir, "Firmware", "update.json");

    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// A missing, unreadable or malformed marker all read as no update in progress.
    /// </summary>
    public static FirmwareMarker? Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            return System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<FirmwareMarker>(
                    System.IO.File.ReadAllText(path), s_json)
                : null;
        }
        catch (Exception ex) when (
            ex is JsonException or System.IO.IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // Writing to the .tmp file and then moving it over the target means a reader sees either
        // the old marker or the complete new one, never a partial file.
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(this, s_json));
        System.IO.File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Deleting a marker that does not exist is not an error; IO and access failures are swallowed
    /// too.
    /// </summary>
    public static void Delete(string? path = null)
    {
        try
        {
            System.IO.File.Delete(path ?? DefaultPath);
        }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /* Recovered-state verdict from the two refreshed version strings:
     * app != target → mismatch; app == target and dp == 000_000000, or a
     * target display version that dp doesn't match → display; otherwise ok. */
    public static string Verdict(string target, string? targetDp, string app, string dp)
    {
        // The app version check comes first, so a wrong app version reports mismatch even if the
        // display version is also off.
        if (app != target)
            return "mismatch";
        // An all-zero display version counts as a display failure even when no target display
        // version was given.
        if (dp == FirmwarePackage.BrokenDpVersion || targetDp is not null && dp != targetDp)
            return "display";
        return "ok";
    }
}
