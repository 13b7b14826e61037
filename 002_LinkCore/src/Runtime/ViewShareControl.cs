using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;

namespace Link.Core.Runtime;

/// <summary>Public ViewShare status projected by the native capability. The control
/// section is the only integration surface; the helper process never
/// becomes a network/control-socket server.</summary>
[SupportedOSPlatform("windows")]
public sealed class ViewShareControl : IDisposable
{
    public const string SectionName = @"Local\dorvivia-viewshare";
    private const uint Magic = 0x3153_5656; // VVS1
    private const uint Version = 1;
    private const long OffMagic = 0, OffVersion = 4, OffHeartbeat = 16, OffAllow = 24, OffMode = 28,
        OffState = 32, OffPhoneIp = 36, OffWidth = 40, OffHeight = 44;

    private readonly string _name;
    private MemoryMappedFile? _file;
    private MemoryMappedViewAccessor? _view;

    public ViewShareControl(string sectionName = SectionName) => _name = sectionName;

    /// <summary>True once the Unity-created control section has been opened and validated.
    /// Until then, nothing is published.</summary>
    public bool Available => _view is not null || TryOpen();

    /// <summary>One status reading. When the section is not yet
    /// available (viewer not installed, or the Unity lifecycle provider not run), returns
    /// <c>null</c>, distinct from every state the native side reports.</summary>
    public ViewShareStatus? Poll(bool allow)
    {
        if (!Available) return null;
        var view = _view!;
        // Publish intent. A superseded helper generation stops updating the heartbeat,
        // so its intent lapses and it yields the writer.
        view.Write(OffMode, (uint)ViewShareMode.OptionalVideo);
        view.Write(OffAllow, allow ? 1u : 0u);
        // The heartbeat goes last, after mode and allow, so a fresh timestamp accompanies the
        // current intent.
        view.Write(OffHeartbeat, Environment.TickCount64);

        uint stateRaw = view.ReadUInt32(OffState);
        uint ip = view.ReadUInt32(OffPhoneIp);
        // Any state above Failed is treated as Unavailable, so a newer writer's unknown states
        // never cast to an undefined enum value.
        var state = stateRaw <= (uint)ViewShareState.Failed ? (ViewShareState)stateRaw : ViewShareState.Unavailable;
        string phoneIp = ip == 0 ? "" : $"{(ip >> 24) & 0xFF}.{(ip >> 16) & 0xFF}.{(ip >> 8) & 0xFF}.{ip & 0xFF}";
        return new ViewShareStatus(state, phoneIp, view.ReadUInt32(OffWidth), view.ReadUInt32(OffHeight));
    }

    private bool TryOpen()
    {
        try
        {
            var file = MemoryMappedFile.OpenExisting(_name, MemoryMappedFileRights.ReadWrite);
            // Offset 0 with size 0 maps the whole section, so every field offset must lie within
            // what the creator allocated.
            var view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
            // A mismatched magic or version leaves the section unopened; Available retries on
            // every call until a matching layout appears.
            if (view.ReadUInt32(OffMagic) != Magic || view.ReadUInt32(OffVersion) != Version)
            {
                view.Dispose();
                file.Dispose();
                return false;
            }
            _file = file;
            _view = view;
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or UnauthorizedAccessException or IOException)
        {
            // The documented absent state: the Unity android-viewshare provider has not
            // created the object (viewer app missing or lifecycle not yet run).
            return false;
        }
    }

    /// <summary>
    /// Nulling both fields lets a later Available call reopen the section instead of using a
    /// disposed view.
    /// </summary>
    public void Dispose()
    {
        _view?.Dispose();
        _file?.Dispose();
        _view = null;
        _file = null;
    }
}
