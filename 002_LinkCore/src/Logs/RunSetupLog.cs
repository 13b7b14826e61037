using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Link.Core.Health;
namespace Link.Core.Logs;
/// <summary>
/// The setup-relevant lines of the run that was live before the test started — the part of an already-running service's log
/// that the tail (which only sees new lines) and the START excerpt (a service the test itself spawned) both miss.
///
/// From that run's banner the first <see cref="HeadBytes"/> are kept verbatim; after that only setup and warning lines are kept.
/// </summary>
public static class RunSetupLog
{
	/// <summary>Cap on the startup kept verbatim, over all files together.</summary>
	public const int HeadBytes = 256 * 1024;
	/// <summary>
	/// Cap on the bytes of kept lines after the startup verbatim. Hitting it cuts the body and says so.
	/// </summary>
	public const int LinesCap = 2 * 1024 * 1024;
	/// <summary>
	/// The run in `logPath` that began before `testStartOffset`, found with <c>HealthMonitor.RunStartBefore</c>. When no run
	/// begins in `logPath` before that offset, the last run of the rotated `previousPath` comes first. Empty when the log is
	/// missing, holds nothing before the offset, or cannot be read.
	/// </summary>
	public static byte[] Read(string logPath, string? previousPath, long testStartOffset)
	{
		try
		{
			if (!File.Exists(logPath)) return [];
			var seams = new List<(string Path, long From, long To)>();

			using (var file = Open(logPath))
			{
				var end = Math.Min(testStartOffset, file.Length);
				var start = HealthMonitor.RunStartBefore(file, end);
				// With no run starting in the current file before the offset, the live run began
				// in the rotated file, so its last run is read first and the current file
				// continues it from byte 0.
				if (start < 0 && previousPath is not null && File.Exists(previousPath)) using (var prior = Open(previousPath))
				{
					var priorStart = HealthMonitor.RunStartBefore(prior, prior.Length);
					if (priorStart >= 0) seams.Add((previousPath, priorStart, prior.Length));
				}
				// Start is -1 when no banner was found; clamping to 0 keeps the whole prefix. An
				// empty span adds nothing, so a test started at offset 0 yields no seam from this
				// file.
				if (end > Math.Max(start, 0L)) seams.Add((logPath, Math.Max(start, 0L), end));
			}
			if (seams.Count == 0) return [];

			var output = new MemoryStream();
			void Note(string text) { var bytes = Encoding.UTF8.GetBytes(text); output.Write(bytes, 0, bytes.Length); }
			Note("===== Link: this runtime run before the test started (startup verbatim, then only setup / warning lines) =====\n");
			// The verbatim budget is shared across seams: a rotated file that uses it up leaves
			// the current file filtered from its first byte.
			long head = HeadBytes;
			var keptLength = 0L;
			var filtering = false;
			foreach (var (file, from, to) in seams)
			{
				// One stream per file for both sections: two streams would each refill their own buffer from the same
				// offset and pass over the same bytes twice.
				using var stream = Open(file);
				stream.Seek(from, SeekOrigin.Begin);
				var length = to - from;
				if (head > 0)
				{
					var verbatim = (int)Math.Min(head, length);
					// ReadAtLeast keeps reading: Read may return short on a file that is still growing.
					var buffer = new byte[verbatim];
					verbatim = stream.ReadAtLeast(buffer, verbatim, throwOnEndOfStream: false);
					output.Write(buffer, 0, verbatim);
					head -= verbatim;
					length -= verbatim;
					// The span ended inside the verbatim budget, so this file has nothing left to
					// filter.
					if (length <= 0) continue;
					// Finish the line the cap cut into, so the filtered part starts on a line boundary.
					while (length > 0) { var value = stream.ReadByte(); if (value < 0) break; length--; output.WriteByte((byte)value); if (value == '\n') break; }
				}
				if (!filtering)
				{
					filtering = true;
					Note("\n===== Link: from here on only setup / warning lines =====\n");
				}
				using var reader = new StreamReader(new BoundedStream(stream, length), Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 64 * 1024);
				// The cap is checked before writing, so output can pass LinesCap by at most one
				// line. Once the cap is reached, the first later matching line stops the whole
				// read, including any later seam.
				while (reader.ReadLine() is { } line) if (Keep.IsMatch(line)) { if (keptLength >= LinesCap) { Note("===== Link: setup lines cut here =====\n"); return output.ToArray(); } var bytes = Encoding.UTF8.GetBytes(line + "\n"); output.Write(bytes, 0, bytes.Length); keptLength += bytes.Length; }
			}
			return output.ToArray();
		}
		catch { return []; }
	}
	private static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
	/// <summary>Setup and warning lines worth keeping past the startup verbatim.</summary>
	static readonly Regex Keep = new(@"-service start|\[comp_target|present mode|exclusive fullscreen|present_wait|no flip|display gone|\[find_monitor|vulkan_index_for_luid|gpu_policy|vk_print_device_info|wish arbitration|display_mode|panel_mode|\[glasses_sdk\] (attached|detached)|firmware|client_connected|client_disconnected|application_name:|^\s*(WARN|ERROR)\b", RegexOptions.Compiled);
	/// <summary>A read-only view over at most `length` bytes of another stream, from its current position.</summary>
	sealed class BoundedStream(Stream inner, long length) : Stream
	{
		Stream _inner = inner;
		long _left = length;
		/// <summary>
		/// Without the bound the StreamReader would run past the test's start offset into lines the
		/// tail already reports.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count) { if (_left <= 0) return 0; var n = _inner.Read(buffer, offset, (int)Math.Min(count, _left)); _left -= n; return n; }
		public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
		public override long Length => throw new NotSupportedException(); public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public override void Flush() {} public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException(); public override void SetLength(long value) => throw new NotSupportedException(); public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
	}
}
