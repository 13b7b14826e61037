using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Link.Core.Analytics;

/// <summary>
/// The analytics spool: events kept in memory, oldest first, and mirrored to a
/// line-per-event file so they survive restarts. Duplicate UUIDs are ignored.
/// </summary>
public sealed class AnalyticsQueue
{
    public const int MemoryCap = 1000;
    public const int DiskCap = 2000;
    /// <summary>Events older than this are dropped.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    readonly object _gate = new();
    // List, not Queue<T>: removals can come from the middle.
    readonly List<AnalyticsEvent> _items = [];
    readonly HashSet<string> _uuids = new(StringComparer.Ordinal);
    readonly string? _path;
    readonly Func<DateTime> _clock;
    readonly int _memoryCap;
    long _dropped;

    /// <param name="path">Null = memory-only, no persistence.</param>
    public AnalyticsQueue(string? path, Func<DateTime>? clock = null, int memoryCap = MemoryCap)
    {
        _path = path;
        _clock = clock ?? (() => DateTime.UtcNow);
        _memoryCap = memoryCap;
    }

    public int Count { get { lock (_gate) return _items.Count; } }

    /// <summary>Swap-semantic: read-and-clear in one step. An increment that lands
    /// between the read and a separate reset would be silently lost.</summary>
    public long TakeDropped() => Interlocked.Exchange(ref _dropped, 0);

    /// <summary>Count drops that happen outside the queue.</summary>
    public void CountDropped(long n) { if (n > 0) Interlocked.Add(ref _dropped, n); }

    /// <summary>
    /// Read the spool file. Lines older than <see cref="MaxAge"/> are dropped; more than
    /// <see cref="DiskCap"/> keeps the newest.
    /// </summary>
    public void Load()
    {
        if (_path is null) return;
        List<AnalyticsEvent> persisted = [];
        try
        {
            if (!File.Exists(_path)) return;
            foreach (var line in File.ReadLines(_path))
                if (line.Length > 0 && AnalyticsEvent.FromJsonLine(line) is { } e) persisted.Add(e);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }
        // Age is measured against the injected clock so tests can control it.
        var cutoff = _clock() - MaxAge;
        lock (_gate)
        {
            foreach (var e in persisted)
            {
                // Expired lines count as dropped, so they are reported rather than vanishing
                // silently.
                if (e.TimestampUtc < cutoff) { Interlocked.Increment(ref _dropped); continue; }
                // A UUID seen earlier in the file wins; later duplicates are skipped.
                if (_uuids.Add(e.Uuid)) _items.Add(e);
            }
            // The file may not be in time order; DropOldest relies on the list being sorted oldest
            // first.
            _items.Sort(static (a, b) => a.TimestampUtc.CompareTo(b.TimestampUtc));
            // The load cap is the smaller of DiskCap and the memory cap, never below 1; with the
            // defaults, min(2000, 1000) = 1000.
            var loadCap = Math.Min(DiskCap, Math.Max(_memoryCap, 1));
            if (_items.Count > loadCap)
            {
                DropOldest(_items.Count - loadCap);
            }
            // Compact on load so it doesn't grow without bound across runs.
            Rewrite();
        }
    }

    /// <returns>False only for a duplicate UUID.</returns>
    public bool Enqueue(AnalyticsEvent e)
    {
        lock (_gate)
        {
            // _uuids and _items must stay in step: every UUID in the set has exactly one item in
            // the list.
            if (!_uuids.Add(e.Uuid)) return false;
            _items.Add(e);
            // Going over the cap drops from the front, which can rewrite the file; otherwise a
            // cheap append is enough.
            if (_items.Count > _memoryCap)
            {
                DropOldest(_items.Count - _memoryCap);
                Rewrite();
            }
            else
                Append(e);
            return true;
        }
    }

    /// <summary>Oldest-first.</summary>
    public IReadOnlyList<AnalyticsEvent> Peek(int max, Func<AnalyticsEvent, bool>? where = null)
    {
        lock (_gate) return _items.Where(where ?? (_ => true)).Take(max).ToList();
    }

    public bool Any(Func<AnalyticsEvent, bool> where) { lock (_gate) return _items.Any(where); }

    public DateTime? Oldest(Func<AnalyticsEvent, bool> where)
    {
        lock (_gate) return _items.Where(where).Select(static e => e.TimestampUtc as DateTime?).FirstOrDefault();
    }

    public void Remove(IEnumerable<string> uuids)
    {
        var set = uuids.ToHashSet(StringComparer.Ordinal);
        lock (_gate)
        {
            // Nothing matched means the file already reflects the list, so the rewrite is skipped.
            if (_items.RemoveAll(e => set.Contains(e.Uuid)) == 0) return;
            // UUIDs that were asked for but not present are also removed from the set; ExceptWith
            // ignores them.
            _uuids.ExceptWith(set);
            Rewrite();
        }
    }

    /// <summary>Stamp events that have no region yet.</summary>
    public void StampRegion(AnalyticsRegion region)
    {
        lock (_gate)
        {
            var changed = false;
            foreach (var e in _items.Where(e => e.Region is null)) { e.Region = region; changed = true; }
            if (changed) Rewrite();
        }
    }

    /// <summary>Drop events older than <see cref="MaxAge"/>.</summary>
    public void Expire()
    {
        var cutoff = _clock() - MaxAge;
        lock (_gate)
        {
            // DropOldest removes the first n items, which equals the expired ones only while the
            // list stays sorted by time.
            var n = _items.Count(e => e.TimestampUtc < cutoff);
            if (n == 0) return;
            DropOldest(n);
            Rewrite();
        }
    }

    public void Clear()
    {
        lock (_gate) { _items.Clear(); _uuids.Clear(); Rewrite(); }
    }

    void DropOldest(int n)
    {
        // UUIDs are released before the range is removed, so the same events may be enqueued again
        // later.
        for (var i = 0; i < n; i++) _uuids.Remove(_items[i].Uuid);
        _items.RemoveRange(0, n);
        Interlocked.Add(ref _dropped, n);
    }

    // Both best-effort, under _gate.
    void Append(AnalyticsEvent e)
    {
        if (_path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, e.ToJsonLine() + "\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    void Rewrite()
    {
        if (_path is null) return;
        try
        {
            // An empty queue deletes the file instead of leaving it empty.
            if (_items.Count == 0) { File.Delete(_path); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temporary file and then moving it over the target means a crash leaves
            // either the old file or the new one, never half of one.
            var tmp = _path + ".tmp";
            File.WriteAllLines(tmp, _items.Select(static e => e.ToJsonLine()));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
