using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Link.Core.Logs;

/// <summary>
/// Freeze-on-demand capture of the live pipeline, requested through the runtime's shared switch file. Each request carries a timestamp id
/// that ends up as the capture folder's name, so requests queued back to back land in their own folders instead of colliding.
/// </summary>
public static class FrameDump {
    /// <summary>
    /// Upper bound for a request.
    /// </summary>
    public const int MaxFrames = 4;

    /// <summary>
    /// Upper bound for the analysis note, counted in UTF-8 bytes: the value travels as one switches.conf line.
    /// </summary>
    public const int MaxNoteBytes = 120;

    /// <summary>
    /// The Liquid user runtime directory (%localappdata%\DORVIVIA\Liquid\Runtime).
    /// </summary>
    public static string RuntimeUserDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORVIVIA", "Liquid", "Runtime");

    /// <summary>
    /// The shared switch file the runtime reads.
    /// </summary>
    public static string SwitchStore => Path.Combine(RuntimeUserDir, "switches.conf");

    /// <summary>
    /// Where every request's folder is created.
    /// </summary>
    public static string OutputDir => Path.Combine(RuntimeUserDir, "framedump");

    /// <summary>
    /// Writes a switch file replacing any request already there. The id is the millisecond timestamp and is what the runtime will name the
    /// folder after.
    /// </summary>
    public static string Ask(int frames, string note, string? store = null) {
        store ??= SwitchStore;
        Directory.CreateDirectory(Path.GetDirectoryName(store)!);

        // Every line whose key is one of ours leaves; all other lines of the shared file stay.
        var lines = File.Exists(store)
            ? File.ReadAllLines(store).Where(l => !IsOurs(l)).ToList()
            : [];
        // The id is the bare timestamp, the folder's own name.
        var id = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        // The id is written first; the frame count, note and stages lines follow it as that
        // request's parameters.
        lines.Add($"framedump={id}");
        // A request for zero or fewer frames still asks for one, and anything above MaxFrames is
        // held to it.
        lines.Add($"framedump_frames={Math.Clamp(frames, 1, MaxFrames)}");
        lines.Add($"framedump_note={Note(note)}");

        // Empty stages means every stage.
        lines.Add("framedump_stages=");
        // The new content goes to a sibling temp file and is moved over the store, so the runtime
        // never reads a half-written switch file.
        var tmp = store + ".tmp";
        File.WriteAllLines(tmp, lines, new UTF8Encoding(false));
        File.Move(tmp, store, overwrite: true);
        return id;
    }

    // switches.conf is shared, so a request only ever replaces its own lines.
    static readonly string[] Keys = ["framedump", "framedump_frames", "framedump_note", "framedump_stages"];

    static bool IsOurs(string line) {
        int eq = line.IndexOf('=');
        // A line without '=' is taken whole as its key, and surrounding spaces are ignored, so "
        // framedump " also counts as ours.
        var key = (eq < 0 ? line : line[..eq]).Trim();
        return Keys.Contains(key, StringComparer.Ordinal);
    }

    static string Note(string s) {
        if (string.IsNullOrEmpty(s))
            return "";
        var kept = new StringBuilder();
        int bytes = 0;
        // Runes keep a surrogate pair together, so the byte cap never splits a character.
        foreach (var rune in s.EnumerateRunes()) {
            // Control characters such as newlines are dropped, since one would end the
            // switches.conf line early.
            if (Rune.IsControl(rune))
                continue;
            // Stops at the first rune that would pass the cap: with 119 bytes kept, a 3-byte
            // character is dropped along with everything after it.
            if (bytes + rune.Utf8SequenceLength > MaxNoteBytes)
                break;
            bytes += rune.Utf8SequenceLength;
            kept.Append(rune.ToString());
        }
        // Trimming only shortens the note, so the byte cap still holds.
        return kept.ToString().Trim();
    }

    public sealed record Capture(string Name, string Dir, DateTime Time, int Frames, string Note, bool CrossGpu, string Output);

    /// <param name="max">How many folders to list, newest first by name.</param>
    /// <param name="root">Null walks <see cref="OutputDir"/>.</param>
    public static IReadOnlyList<Capture> List(int max = 20, string? root = null) {
        root ??= OutputDir;
        if (!Directory.Exists(root))
            return [];

        var caps = new List<Capture>();

        // The timestamp ids make name order chronological.
        foreach (var dir in Directory.GetDirectories(root)
                    .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                    .Take(max)) {
            var name = Path.GetFileName(dir);

            // Only the first 15 characters are parsed, so a folder named "20240102-030405-678" is
            // timed to the second; a name that does not parse falls back to the folder's creation
            // time.
            var time = name.Length >= 15
                       && DateTime.TryParseExact(name[..15], "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t)
                ? t
                : Directory.GetCreationTime(dir);

            // Each frame is a subfolder whose name starts with an "f".
            int frames = Directory.GetDirectories(dir, "f*").Length;
            string note = "", output = "";

            bool crossGpu = false;

            try {
                var meta = Path.Combine(dir, "capture.json");
                if (File.Exists(meta)) {
                    using var doc = JsonDocument.Parse(File.ReadAllBytes(meta));
                    var root2 = doc.RootElement;
                    // A frames_written count that is present and an integer overrides the
                    // subfolder count.
                    if (root2.TryGetProperty("frames_written", out var fw) && fw.TryGetInt32(out var n))
                        frames = n;
                    if (root2.TryGetProperty("note", out var no))
                        note = no.GetString() ?? "";
                    if (root2.TryGetProperty("output", out var o))
                        output = o.GetString() ?? "";
                    // Only a JSON true sets the flag; false, a string or any other kind leaves it
                    // off.
                    if (root2.TryGetProperty("cross_gpu", out var cg))
                        crossGpu = cg.ValueKind == JsonValueKind.True;
                }
            } catch {
                // An unreadable capture.json still leaves the folder listed with what its name and subfolders show.
            }

            caps.Add(new Capture(name, dir, time, frames, note, crossGpu, output));
        }

        return caps;
    }

    /// <summary>
    /// Advances a request's outcome from the runtime's [framedump] log lines: while waiting, only lines naming this trigger count; once asked,
    /// the first written or failed line settles it.
    /// </summary>
    public static Result Scan(IEnumerable<string> lines, string trigger, Result current) {
        var result = current;
        foreach (var line in lines) {
            // Written and Failed are final, so later lines cannot change a settled outcome.
            if (result.Outcome is Outcome.Written or Outcome.Failed)
                break;
            if (result.Outcome == Outcome.Waiting) {
                var again = IgnoredRx.Match(line);
                // An "asked again" line for this trigger means the runtime was already busy with a
                // request, so this one fails as "busy".
                if (again.Success && again.Groups["t"].Value == trigger) {
                    result = new Result(Outcome.Failed, Reason: "busy");
                    continue;
                }
                if (AskedRx.Match(line) is { Success: true } asked && asked.Groups["t"].Value == trigger)
                    result = new Result(Outcome.Asked);
                // While waiting, lines for other triggers and write or failure lines are skipped,
                // since they may belong to an earlier request.
                continue;
            }
            // Once asked, a write or failure line counts whatever trigger it would have named, as
            // those lines carry none.
            if (WroteRx.Match(line) is { Success: true } wrote) {
                result = new Result(Outcome.Written, wrote.Groups["d"].Value.Trim(),
                    int.Parse(wrote.Groups["n"].Value, CultureInfo.InvariantCulture));
                continue;
            }
            if (FailedRx.Match(line) is { Success: true } failed)
                result = new Result(Outcome.Failed, Reason: failed.Groups["m"].Value.Trim());
        }
        return result;
    }

    static readonly Regex AskedRx = new(@"\[framedump\] asked \((?<t>[^)]*)\)", RegexOptions.Compiled);

    /// <summary>
    /// Checked before AskedRx in Scan; AskedRx cannot match an "asked again" line because it
    /// requires the parenthesis right after "asked ".
    /// </summary>
    static readonly Regex IgnoredRx = new(@"\[framedump\] asked again \((?<t>[^)]*)\)", RegexOptions.Compiled);

    // The write's own line carries only the frame count and the directory.
    static readonly Regex WroteRx = new(@"\[framedump\] wrote (?<n>\d+) frame\(s\) to (?<d>.+?)\s*$", RegexOptions.Compiled);

    static readonly Regex FailedRx = new(@"\[framedump\] (?<m>nothing written|allocating the readback buffers failed.*)$", RegexOptions.Compiled);

    public enum Outcome { Waiting, Asked, Written, Failed }

    public sealed record Result(Outcome Outcome, string? Dir = null, int Frames = 0, string? Reason = null);
}
