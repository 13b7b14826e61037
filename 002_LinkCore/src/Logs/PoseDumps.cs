/*
 * Copies posedump CSV files whose session overlaps a time window into another folder, newest
 * session first, until a shared byte budget runs out, and declares data types for parsed render
 * log blocks and warp frame events. A session's start comes from the file name, or from the
 * creation time when the name doesn't parse. A session overlaps if it starts inside the window or
 * was last written after the window opens. ReadCapped trims each copy to the bytes still left,
 * keeping the CSV header and the newest whole rows so the copy stays parseable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
namespace Link.Core.Logs;
public static class PoseDumps
{
    public const long DefaultBudgetBytes = 64L * 1024 * 1024;
    private const string Prefix = "posedump-";
    public static IReadOnlyList<string> CopyWritten(string sourceDir, string destDir,
        DateTime from, DateTime? to = null, long budget = DefaultBudgetBytes)
    {
        FileInfo[] all;
        // A missing or unreadable source folder gives an empty result instead of throwing.
        try { all = new DirectoryInfo(sourceDir).GetFiles($"{Prefix}*.csv"); }
        catch { return Array.Empty<string>(); }
        var sessions = all
            .Select(f => (file: f, start: StartOf(f)))
            .Where(x => to is null || x.start <= to)
            .Where(x => x.start >= from || LastWrite(x.file) >= from)
            .OrderByDescending(x => x.start).ThenByDescending(x => x.file.Name, StringComparer.Ordinal)
            .ToList();
        var copied = new List<string>();
        foreach (var s in sessions)
        {
            // ReadCapped never returns more than the remaining budget, so the budget can't go
            // negative; once it reaches zero, the older sessions are skipped.
            if (budget <= 0) break;
            byte[] bytes;
            // A file that can't be opened, or that has no complete line, is skipped without
            // spending any budget.
            try { bytes = ReadCapped(s.file.FullName, budget); }
            catch { continue; }
            if (bytes.Length == 0) continue;
            Directory.CreateDirectory(destDir);
            File.WriteAllBytes(Path.Combine(destDir, s.file.Name), bytes);
            budget -= bytes.Length;
            copied.Add(s.file.Name);
        }
        return copied;
    }
    internal static DateTime StartOf(FileInfo file)
    {
        string n = file.Name;
        // The 15 characters after the prefix must match yyyyMMdd-HHmmss exactly; any other name
        // falls back to the creation time.
        if (n.Length >= Prefix.Length + 15 &&
            DateTime.TryParseExact(n.AsSpan(Prefix.Length, 15), "yyyyMMdd-HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            return t;
        return file.CreationTime;
    }
    private static DateTime LastWrite(FileInfo file)
    {
        // Refresh picks up writes made after GetFiles took its snapshot. A failure returns
        // MinValue, so such a file is kept only if its start time is in the window.
        try { file.Refresh(); return file.LastWriteTime; }
        catch { return DateTime.MinValue; }
    }
    internal static byte[] ReadCapped(string path, long max)
    {
        // These sharing flags let the file be read while another process is still writing to it or
        // deleting it.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        long len = fs.Length;
        if (len <= max) return WholeLines(ReadRange(fs, 0, len));
        var head = ReadRange(fs, 0, Math.Min(len, 4096));
        int hn = Array.IndexOf(head, (byte)'\n');
        // Returns nothing if no newline appears in the first 4096 bytes, or if the header alone
        // would use up the whole cap and leave no room for a row.
        if (hn < 0 || hn + 1 >= max) return Array.Empty<byte>();
        var header = head.AsSpan(0, hn + 1).ToArray();
        // For example, with max 100, a 20-byte header and a 1000-byte file, the tail starts at 920
        // and is 80 bytes long, so the output is at most 100 bytes.
        long start = len - (max - header.Length);
        var tail = ReadRange(fs, start, len - start);
        // The first tail line usually starts mid-row, so everything up to its newline is dropped.
        int bn = Array.IndexOf(tail, (byte)'\n');
        if (bn < 0) return header;
        var rows = WholeLines(tail.AsSpan(bn + 1).ToArray());
        var outp = new byte[header.Length + rows.Length];
        header.CopyTo(outp, 0);
        rows.CopyTo(outp, header.Length);
        return outp;
    }
    private static byte[] ReadRange(FileStream fs, long offset, long count)
    {
        var buf = new byte[count];
        fs.Seek(offset, SeekOrigin.Begin);
        int got = 0;
        while (got < buf.Length)
        {
            int r = fs.Read(buf, got, buf.Length - got);
            // If the file shrinks during the read, fewer bytes are returned.
            if (r == 0) break;
            got += r;
        }
        return got == buf.Length ? buf : buf.AsSpan(0, got).ToArray();
    }
    private static byte[] WholeLines(byte[] bytes)
    {
        int last = Array.LastIndexOf(bytes, (byte)'\n');
        // Drops a trailing partial row that may still be being written. With no newline at all,
        // last is -1 and the result is empty.
        return last == bytes.Length - 1 ? bytes : bytes.AsSpan(0, last + 1).ToArray();
    }
}
public sealed record ServiceStartEvent(DateTime LocalTime, int Pid, DateTime ArrivedUtc);
public sealed class RenderLogBlock
{
    public int Index { get; init; }
    public TimeSpan? TimeOfDay { get; init; }
    public DateTime ArrivedUtc { get; init; }
    public string? WarpMode { get; set; }
    public int? Vsync { get; set; }
    public int? DrawTop { get; set; }
    public int? DrawBottom { get; set; }
    public int? OnTime { get; set; }
    public int? DropTop { get; set; }
    public int? DropBottom { get; set; }
    /// <summary>
    /// Any missing half counts as zero.
    /// </summary>
    public int DropTotal => (DropTop ?? 0) + (DropBottom ?? 0);
    public int? EarlyTop { get; set; }
    public int? EarlyBottom { get; set; }
    public int? LateTop { get; set; }
    public int? LateBottom { get; set; }
    public bool WarpTimingUnmeasured { get; set; }
    public int? AppFps { get; set; }
    public int? AppOnTime { get; set; }
    public int? AppLate { get; set; }
    public int? AppStale { get; set; }
    public double? M2pTopAvg { get; set; }
    public double? M2pMidAvg { get; set; }
    public double? M2pBottomAvg { get; set; }
    /// <summary>
    /// Prefers the mid value, then the mean of top and bottom, then whichever one exists. For
    /// example, top 10, bottom 14 and no mid give 12.
    /// </summary>
    public double? M2pAvg =>
        M2pMidAvg ?? (M2pTopAvg is { } t && M2pBottomAvg is { } b ? (t + b) / 2 : M2pTopAvg ?? M2pBottomAvg);
    public double? WarpCostAvg { get; set; }
    public double? AppCpuAvg { get; set; }
    public double? AppGpuAvg { get; set; }
    public double? AppCostAvg { get; set; }
    public int GarbledLines { get; set; }
    public List<string> RawLines { get; } = new();
    public List<WarpLateFrame> LateFrames { get; } = new();
    public List<WarpDropFrame> DropFrames { get; } = new();
    public List<SlamStall> SlamStalls { get; } = new();
    public List<WindowDrop> WindowDrops { get; } = new();
    public List<string> IncidentLines { get; } = new();
}
public sealed record WarpLateFrame(
    DateTime ArrivedUtc, int Frame,
    double? Done = null, int? Slot = null, int? Stale = null, double? Plan = null,
    double? Wake = null, double? Cpu = null, double? Bridge = null, double? Gpu = null);
public sealed record WarpDropFrame(DateTime ArrivedUtc, int Frame, string Reason,
    double? Wake = null, double? Plan = null);
