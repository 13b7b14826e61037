using System;
using System.IO;

namespace Link.Core.Logs;

/// <summary>An empty marker file in the XR runtime data directory whose presence switches a runtime diagnostic on; it is either set directly or held by consumers.</summary>
public sealed class MarkerSwitch
{
    readonly string _fileName;
    int _users;
    bool _created; // Whether the current hold is what put the file on disk, as opposed to finding one already there.
    bool _exitHooked;
    readonly object _gate = new();

    MarkerSwitch(string fileName) => _fileName = fileName;

    public string FilePath => Path.Combine(LinkPaths.XrRuntimeDataDir, _fileName);
    public bool IsOn
    {
        get { try { return File.Exists(FilePath); } catch { return false; } }
    }
    public bool IsHeld { get { lock (_gate) return _users > 0; } }

    /// <returns>false while a consumer holds it, or when the file could not be written or deleted.</returns>
    public bool Set(bool on)
    {
        lock (_gate)
        {
            // A direct Set would fight the holders' bookkeeping, so it is refused while any hold
            // exists.
            if (_users > 0) return false;
            try
            {
                var p = FilePath;
                if (on) { Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllText(p, ""); }
                else File.Delete(p);
                // A file placed by Set is not counted as created, so neither Release nor the exit
                // hook removes it.
                _created = false;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <remarks>Counts a hold. The first hold creates the file when it is absent, and a file still held at process exit is removed then; a file found already present is never removed by this switch.</remarks>
    /// <returns>A line to trace.</returns>
    public string Acquire()
    {
        lock (_gate)
        {
            _users++;
            // Only the first hold touches the disk; later holds just count.
            if (_users > 1) return "switch already held in Link";
            try
            {
                var p = FilePath;
                // The count still rises, so the matching Release is balanced, but the file is left
                // in place.
                if (File.Exists(p)) return "switch file already present"; // Not ours, so Release leaves it.
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                File.WriteAllText(p, "");
                _created = true;
                // The exit handler is added once per switch; it reads _created at exit, so it
                // removes the file only if a creating hold is still open.
                if (!_exitHooked)
                {
                    _exitHooked = true;
                    // Only a hold still open at process exit removes it here.
                    AppDomain.CurrentDomain.ProcessExit += (_, _) => { lock (_gate) { if (_created) try { File.Delete(p); } catch { } } };
                }
                return "switch file created";
            }
            catch (Exception e)
            {
                return "switch file failed: " + e.Message;
            }
        }
    }

    /// <returns>The line to trace, or null when nothing changed or a later holder still owns it (only the hold that created the file removes it).</returns>
    public string? Release()
    {
        lock (_gate)
        {
            // An unmatched Release is ignored rather than letting the count go negative.
            if (_users == 0) return null;
            _users--;
            // While other holders remain, the file stays even if this release belongs to the
            // creating hold.
            if (_users > 0 || !_created) return null;
            // Cleared before deleting, so a failed delete is not retried by the exit hook.
            _created = false;
            try
            {
                File.Delete(FilePath);
                return "switch file removed";
            }
            catch
            {
                return null;
            }
        }
    }

        public static readonly MarkerSwitch RenderLog = new("renderlog.on");
        public static readonly MarkerSwitch PoseDump = new("posedump.on");
}
