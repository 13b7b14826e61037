using System.IO;
using System.Text;
namespace Link.Core.Logs;
/// <summary>
/// Incremental reader of the Link service log: remembers a byte offset, returns only complete new lines on each call.
/// </summary>
public sealed class ServiceLogTail(string path)
{
	private readonly string _path = path;
	private long _offset;
	private readonly StringBuilder _partial = new();
	public string Path => _path;
	/// <summary>Byte position the tail was last started or positioned at.</summary>
	public long StartOffset { get; private set; }
	/// <summary>Byte position where the next read begins.</summary>
	public long Offset => _offset;
	public void MarkStart()
	{
		_offset = CurrentLength();
		StartOffset = _offset;
		_partial.Clear();
	}
	/// <summary>
	/// Positions to a byte remembered earlier, clamped to the file's current length.
	/// </summary>
	public void SeekTo(long offset)
	{
		_offset = Math.Clamp(offset, 0L, CurrentLength());
		StartOffset = _offset;
		_partial.Clear();
	}
	/// <summary>Complete lines appended since the last call. Empty when the file is absent or unchanged.</summary>
	public IReadOnlyList<string> ReadNewLines()
	{
		var lines = new List<string>();
		try
		{
			if (!File.Exists(_path)) return lines;
			using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
			// A file shorter than the saved offset was truncated or replaced, so reading starts
			// again from byte 0 and drops the stale partial line.
			if (stream.Length < _offset) { _offset = 0; StartOffset = 0; _partial.Clear(); }
			if (stream.Length == _offset) return lines;
			stream.Seek(_offset, SeekOrigin.Begin);
			// Everything up to the length seen at open is read in one buffer; bytes appended after
			// that wait for the next call.
			var bytes = new byte[stream.Length - _offset];
			// One Read may return fewer bytes than asked; keep reading until the buffer is full or the stream ends.
			var read = 0;
			while (read < bytes.Length)
			{
				var n = stream.Read(bytes, read, bytes.Length - read);
				if (n <= 0) break;
				read += n;
			}
			_offset += read;
			// Decoding starts at the remembered offset, so a multi-byte character split across two
			// calls decodes as replacement characters. The partial line left over from before goes
			// in front.
			var text = _partial + Encoding.UTF8.GetString(bytes, 0, read);
			_partial.Clear();
			var begin = 0;
			while (true)
			{
				var end = text.IndexOf('\n', begin);
				// A trailing fragment without a newline is held back until the next call completes
				// it.
				if (end < 0) { _partial.Append(text, begin, text.Length - begin); break; }
				// CRLF line endings are stripped down to the bare line.
				lines.Add(text[begin..end].TrimEnd('\r'));
				begin = end + 1;
			}
		}
		catch { }
		return lines;
	}
	private long CurrentLength() { try { return File.Exists(_path) ? new FileInfo(_path).Length : 0L; } catch { return 0L; } }
}
