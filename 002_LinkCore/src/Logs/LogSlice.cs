using System;
using System.IO;

namespace Link.Core.Logs;

/// <summary>Reads a log from a given offset for a capture folder, cutting an oversized stretch down to its head and tail with an explicit note in between.</summary>
public static class LogSlice
{
    /// <summary>Beyond CapBytes, the first HeadBytes and the last CapBytes - HeadBytes are kept.</summary>
    public const long CapBytes = 40L << 20, HeadBytes = 4L << 20;

    /// <param name="fromOffset">Where to start; an offset past the file's end means the file was replaced since, so the whole file is read.</param>
    /// <returns>The bytes read, or an empty array when the file is missing or unreadable.</returns>
    public static byte[] Read(string path, long fromOffset)
    {
        try
        {
            if (!File.Exists(path))
                return Array.Empty<byte>();
            // Sharing read, write and delete lets the log be read while the runtime still writes
            // or rotates it.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // A saved offset past the file's end recaptures the whole file.
            long curLen = fs.Length;
            // A negative offset reads from the start as well.
            long from = fromOffset > curLen ? 0 : Math.Max(0, fromOffset);
            long remaining = curLen - from;
            if (remaining <= CapBytes)
                return ReadRange(fs, from, remaining);
            // With the 40 MB cap and 4 MB head, the tail is 36 MB; a 100 MB stretch gives 4 MB, a
            // note of 60 MB cut, and 36 MB.
            var tail = CapBytes - HeadBytes;
            byte[] head = ReadRange(fs, from, HeadBytes);
            // The MB figure is rounded down by the shift, so a cut under 1 MB reads as 0.
            byte[] gap = System.Text.Encoding.UTF8.GetBytes($"\n===== Link: {(remaining - HeadBytes - tail) >> 20} MB cut here (the package keeps the first {HeadBytes >> 20} MB and the last {tail >> 20} MB of this log) =====\n");
            // The tail is taken from the file's end, not from the offset, so it always holds the
            // latest lines.
            byte[] rest = ReadRange(fs, curLen - tail, tail);
            var body = new byte[head.Length + gap.Length + rest.Length];
            head.CopyTo(body, 0);
            gap.CopyTo(body, head.Length);
            rest.CopyTo(body, head.Length + gap.Length);
            return body;
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    /// <remarks>A short read returns only the bytes actually read.</remarks>
    static byte[] ReadRange(FileStream fs, long from, long count)
    {
        var buf = new byte[count];
        fs.Seek(from, SeekOrigin.Begin);
        // A file truncated after the length was read yields fewer bytes rather than an exception.
        int got = fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
        return got == buf.Length ? buf : buf[..got];
    }
}
