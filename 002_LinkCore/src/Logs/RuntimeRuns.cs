using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Link.Core.Health;
namespace Link.Core.Logs;
/// <summary>
/// One service launch in a log: the byte offset of its start banner, the launch time read as local time, and the pid when the
/// banner carries one.
/// </summary>
public sealed record RuntimeRun(long Offset, DateTime StartLocal, int? Pid);
/// <summary>
/// The service's start banners (with or without the <c>pid=</c> suffix), parsed in one place so the time, offset and pid
/// are defined once.
/// </summary>
public static class RuntimeRuns
{
	/// <summary>Every run of the file, chronological; unreadable entries are skipped.</summary>
	public static IReadOnlyList<RuntimeRun> List(string path)
	{
		var runs = new List<RuntimeRun>();
		try
		{
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
			// The file is scanned in 1 MiB blocks; offsets are counted by byte, so a banner's
			// offset stays exact even when its line has multi-byte characters.
			var buffer = new byte[1 << 20];
			var line = new List<byte>(256);
			long lineStart = 0, position = 0;
			for (int read; (read = stream.Read(buffer, 0, buffer.Length)) > 0; )
				for (var i = 0; i < read; i++)
				{
					var value = buffer[i];
					if (value == '\n') { Take(line, lineStart, runs); line.Clear(); lineStart = position + 1; }
					else if (line.Count < 256) line.Add(value);
					position++;
				}
			// The final line may lack a trailing newline and is still checked for a banner.
			Take(line, lineStart, runs);
		}
		catch { }
		return runs;
	}
	static void Take(List<byte> line, long offset, List<RuntimeRun> runs)
	{
		// Cheap prefilter: banners begin with '=' and are longer than 30 bytes, so most lines skip
		// the UTF-8 decode and regex.
		if (line.Count < 30 || line[0] != '=') return;
		if (Parse(Encoding.UTF8.GetString([.. line]), offset) is { } run) runs.Add(run);
	}
	internal static RuntimeRun? Parse(string line, long offset)
	{
		var match = s_banner.Match(line);
		// AssumeLocal leaves the DateTime Kind as Local so it can be compared with Covering's
		// local moment. A timestamp that does not parse drops the whole banner.
		if (!match.Success || !DateTime.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var startLocal)) return null;
		// A pid that overflows int becomes null instead of dropping the run.
		return new(offset, startLocal, match.Groups[2].Success && int.TryParse(match.Groups[2].Value, out var pid) ? pid : null);
	}
	/// <summary>The run whose span contains that local moment — the last one starting at or before it.</summary>
	public static RuntimeRun? Covering(IReadOnlyList<RuntimeRun> runs, DateTime fromLocal)
		=> runs.LastOrDefault(r => r.StartLocal <= fromLocal);
	/// <summary>The current run's banner, read at <c>HealthMonitor.CurrentRunOffset</c> without scanning the whole file. Null when no banner begins the current run.</summary>
	public static RuntimeRun? Last(string path)
	{
		var offset = HealthMonitor.CurrentRunOffset(path);
		try
		{
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
			stream.Seek(offset, SeekOrigin.Begin);
			var head = new byte[256];
			// One Read of at most 256 bytes; a banner longer than what returns is parsed from the
			// part read.
			var length = stream.Read(head, 0, head.Length);
			var text = Encoding.UTF8.GetString(head, 0, length);
			var end = text.IndexOf('\n');
			return Parse(end < 0 ? text : text[..end], offset);
		}
		catch { return null; }
	}
	/// <summary>
	/// Group 1 is the start time with optional fractional seconds; group 2 is the optional pid
	/// anywhere after it on the line.
	/// </summary>
	static readonly Regex s_banner = new(@"=====\s*(?:dorvivia|monado)-service start (\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(?:\.\d+)?)(?:.*?\bpid=(\d+))?", RegexOptions.Compiled);
}
