using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Link.Core.Analytics {

/// <summary>
/// Reads the runtime-record feed: <c>telemetry\*.jsonl</c> under the XR runtime data
/// directory, one finalized record per line.
/// </summary>
public sealed class RuntimeRecords {
    /// Files untouched this long after their last write are deleted once drained.
    public static readonly TimeSpan IdleDelete = TimeSpan.FromHours(1);
    /// A line longer than this is a broken producer — skip it rather than buffer it.
    public const int MaxLineBytes = 64 * 1024;

    private readonly string _dir;
    private readonly string _stateFile;
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Loaded lazily on first use and kept for the life of the instance; DeleteAll replaces it.
    /// </summary>
    private Dictionary<string, long>? _offsets;

    public RuntimeRecords(string dir, string stateFile, Func<DateTime>? clock = null) {
        _dir = dir;
        _stateFile = stateFile;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public static string DefaultDir =>
        Path.Combine(LinkPaths.XrRuntimeDataDir, "telemetry");

    /// <summary>
    /// Read up to <paramref name="max"/> complete records (oldest file first, then line
    /// order), advance + persist the per-file offsets, delete drained idle files. Only
    /// newline-terminated lines are ever consumed — a final line without its newline is
    /// left for the next poll.
    /// </summary>
    public List<Record> Poll(int max = 500) {
        string[] files;
        try {
            files = Directory.Exists(_dir) ? Directory.GetFiles(_dir, "*.jsonl") : Array.Empty<string>();
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return new List<Record>();
        }
        // Sorted by name, so "oldest file first" holds only when file names sort in creation
        // order; the last entry is treated as the newest.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);

        var offsets = Offsets();
        var changed = false;
        // A file can vanish for reasons other than our own deletion. A remembered offset
        // then belongs to nobody — drop it, or the save below writes the orphan back.
        foreach (var name in offsets.Keys.Where(k =>
                     !files.Any(f => Path.GetFileName(f).Equals(k, StringComparison.OrdinalIgnoreCase))).ToList()) {
            offsets.Remove(name);
            changed = true;
        }
        var records = new List<Record>();

        // Stops once max records are collected; later files keep their offsets and are read on the
        // next poll.
        for (int i = 0; i < files.Length && records.Count < max; i++) {
            var path = files[i];
            var name = Path.GetFileName(path);
            bool isNewest = i == files.Length - 1;
            long offset = offsets.TryGetValue(name, out var o) ? o : 0;

            long length;
            try { length = new FileInfo(path).Length; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // A file shorter than its stored offset was rewritten, so its records are read again
            // from the start.
            if (length < offset) offset = 0;   // truncated underneath us: re-read from zero

            if (length > offset) {
                var next = ReadFrom(path, offset, max - records.Count, records);
                // The offset only moves past consumed bytes; an unchanged offset means nothing was
                // consumed and nothing is saved.
                if (next != offset) { offsets[name] = next; changed = true; offset = next; }
            }
            // Fully drained -> delete it. The newest file may still be written to, so it
            // is deleted only once it has been idle long enough.
            if (offset >= length && (!isNewest || IdleLongEnough(path))
                && TryDelete(path)) {
                offsets.Remove(name);
                changed = true;
            }
        }

        if (changed) SaveOffsets(offsets);
        return records;
    }

    /// <summary>
    /// Privacy reset: forget every record without reporting it.
    /// </summary>
    public void DeleteAll() {
        // A file that could not be deleted is skipped to its current end, so what it held is
        // not read again; only what is written to it later is.
        var kept = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try {
            if (Directory.Exists(_dir))
                foreach (var f in Directory.GetFiles(_dir, "*.jsonl"))
                    if (!TryDelete(f)) kept[Path.GetFileName(f)] = new FileInfo(f).Length;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        _offsets = kept;
        SaveOffsets(_offsets);
    }

    /// <summary>
    /// One JSONL line -> record; null for anything not worth reporting (garbled JSON,
    /// missing identity, not an object). Keys the pipeline owns — the uuid dedupe key
    /// and the producer's own "schema" — never ride along as event properties.
    /// </summary>
    public static Record? Parse(string line) {
        try {
            if (JsonNode.Parse(line) is not JsonObject obj)
                return null;
            var uuid = (string?)obj["uuid"];
            var ev = (string?)obj["event"];
            var ts = (string?)obj["ts"];
            if (string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty(ev) || ts == null)
                return null;
            // A timestamp without a zone is taken as UTC; one with an offset is converted to UTC.
            if (!DateTime.TryParse(ts, CultureInfo.InvariantCulture,
                                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                   out var occurred))
                return null;
            // "schema" is the PRODUCER's record/format id; it is re-keyed "record_schema"
            // so it cannot collide with the pipeline's own "schema" property.
            if (obj["schema"] is { } producerSchema) {
                obj.Remove("schema");
                obj["record_schema"] = producerSchema.DeepClone();
            }
            // The remaining keys become event properties, with the pipeline-owned keys already
            // removed.
            obj.Remove("uuid");
            obj.Remove("event");
            obj.Remove("ts");
            return new Record(uuid, ev, occurred, obj);
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) {
            return null;
        }
    }

    /// Consumes only up to and including the last newline read, so a line that is still
    /// being written can never split. A line longer than MaxLineBytes is dropped (moved
    /// past) instead of buffered.
    private static long ReadFrom(string path, long offset, int max, List<Record> into) {
        try {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.Read | FileShare.Write | FileShare.Delete);
            fs.Seek(offset, SeekOrigin.Begin);
            // At most 4 MiB per call; with a 10 MiB backlog the first call reads only 4 MiB and
            // the rest waits for later polls.
            var buf = new byte[Math.Min(fs.Length - offset, 4 * 1024 * 1024)];
            int n = fs.Read(buf, 0, buf.Length);
            int start = 0;
            while (start < n && max > 0) {
                int nl = Array.IndexOf(buf, (byte)'\n', start, n - start);
                if (nl < 0) break;   // trailing partial line: leave it unconsumed
                int len = nl - start;   // excludes the newline
                // Empty lines and overlong lines are skipped but still consumed, since start moves
                // past them either way.
                if (len > 0 && len <= MaxLineBytes) {
                    // tolerate CRLF line endings
                    var record = Parse(Encoding.UTF8.GetString(buf, start, len).TrimEnd('\r'));
                    if (record != null) { into.Add(record); max--; }
                }
                // Lines that fail to parse are consumed too, so a bad line is never retried.
                start = nl + 1;
            }
            // When max runs out, start stops at the next unread line; for example, starting at
            // offset 100 with 250 bytes consumed, this returns 350.
            return offset + start;   // consumed bytes end at start
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // An I/O failure consumes nothing, so the same bytes are retried on the next poll.
            return offset;
        }
    }

    private bool IdleLongEnough(string path) {
        try { return _clock() - File.GetLastWriteTimeUtc(path) >= IdleDelete; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    private static bool TryDelete(string path) {
        try { File.Delete(path); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    private Dictionary<string, long> Offsets() {
        if (_offsets != null) return _offsets;
        try {
            if (File.Exists(_stateFile))
                if (JsonSerializer.Deserialize<Dictionary<string, long>>(
                        File.ReadAllText(_stateFile)) is { } loaded)
                    return _offsets = new Dictionary<string, long>(loaded, StringComparer.OrdinalIgnoreCase);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
            // a corrupt offset file is only a state-file fault, not a reason to stop reading
        }
        return _offsets = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    }

    private void SaveOffsets(Dictionary<string, long> offsets) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
            // The write is not atomic; an interrupted write leaves corrupt JSON, which Offsets
            // treats as empty, so retained files are read again.
            File.WriteAllText(_stateFile, JsonSerializer.Serialize(offsets));
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // a lost offset file only re-reads retained files
        }
    }

    /// One runtime record, uuid preserved so the pipeline is idempotent.
    /// <see cref="Props"/> is the producer's properties minus the keys the pipeline owns.
    public sealed record Record(string Uuid, string Event, DateTime TimestampUtc, JsonObject Props);
}
}
