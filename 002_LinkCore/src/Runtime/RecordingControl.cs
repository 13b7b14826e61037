using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;

namespace Link.Core.Runtime;

/// <summary>Drives the native runtime's recorder. The runtime is a separate process, so this speaks
/// to it through a named memory-mapped section that the runtime creates. Every request and poll
/// refreshes a heartbeat in that section.</summary>
[SupportedOSPlatform("windows")]
public sealed class RecordingControl : IDisposable
{
    /// <summary>
    /// Both processes must use this exact name. The runtime creates the section; this class only
    /// opens it.
    /// </summary>
    public const string SectionName = @"Local\dorvivia-recording";      // published object name

    private const uint Magic = 0x31435256;                            // "VRC1", little-endian
    private const uint Version = 1;

    // Request bits.
    private const uint RequestStart = 1;
    private const uint RequestStop = 2;
    private const uint OptionMicrophone = 1;
    private const uint OptionCamera = 2;
    private const uint OptionNoPcSound = 8;

    // Header.
    private const long OffMagic = 0, OffVersion = 4, OffSize = 8,
        OffHeartbeat = 16, OffRequestSeq = 24, OffRequest = 32, OffOptions = 36,
        OffDoneSeq = 40, OffState = 48, OffFrames = 52, OffStartedMs = 56,
        OffPath = 64;

    // Path and error text: NUL-terminated UTF-16 in fixed buffers.
    private const int PathChars = 260;
    /// <summary>
    /// The path buffer is 260 UTF-16 chars, which is 520 bytes, so the error text starts at 64 +
    /// 520 = 584.
    /// </summary>
    private const long OffError = OffPath + PathChars * 2;
    private const int ErrorChars = 160;

    // Preview request and camera state.
    private const long OffPreview = OffError + ErrorChars * 2, OffCamera = OffPreview + 4;
    /// <summary>
    /// The header field at OffSize holds the layout size the runtime wrote. Each feature is used
    /// only when that size covers its fields. Preview needs at least 912.
    /// </summary>
    private const uint SizeWithPreview = (uint)(OffPreview + 8);

    // Highest camera state value this build understands; anything above reads as unknown.
    private const uint CameraValueMax = 3;

    // Capture resolution, requested and current, plus the advertised modes.
    private const long OffCameraModeWidth = OffCamera + 4, OffCameraModeHeight = OffCameraModeWidth + 4,
        OffCameraModeCount = OffCameraModeHeight + 4, OffCameraWidth = OffCameraModeCount + 4, OffCameraHeight = OffCameraWidth + 4,
        OffCameraModes = OffCameraHeight + 8;  // 8-byte aligned
    private const int CameraModesMax = 8;
    /// <summary>
    /// There are 8 modes of two uints each, so 64 bytes, and this size is 936 + 64 = 1000.
    /// </summary>
    private const uint SizeWithModes = (uint)(OffCameraModes + CameraModesMax * 8);

    // Options the runtime accepts.
    private const long OffOptionsSupported = OffCameraModes + CameraModesMax * 8;
    /// <summary>
    /// The supported-options mask sits at 1000, so this size is 1008.
    /// </summary>
    private const uint SizeWithOptionsSupported = (uint)(OffOptionsSupported + 8);

    private readonly string _name;
    private MemoryMappedFile? _file;
    private MemoryMappedViewAccessor? _view;

    public RecordingControl(string sectionName = SectionName) => _name = sectionName;

    /// <summary>
    /// While the section is absent, every check retries the open, so a runtime that starts later is
    /// picked up without a new instance.
    /// </summary>
    public bool Available => _view is not null || TryOpen();

    /// <summary>False for a runtime built before the preview layout; the preview request and the
    /// camera state are then neither written nor read.</summary>
    public bool PreviewSupported => Available && _view!.ReadUInt32(OffSize) >= SizeWithPreview;

    public bool CameraModesSupported => Available && _view!.ReadUInt32(OffSize) >= SizeWithModes;

    /// <summary>
    /// This is false for layouts too old to hold the mask, and for runtimes that do not set the
    /// no-PC-sound bit.
    /// </summary>
    public bool PcSoundOptional => Available && _view!.ReadUInt32(OffSize) >= SizeWithOptionsSupported && (_view.ReadUInt32(OffOptionsSupported) & OptionNoPcSound) != 0;

    /// <summary>
    /// Leaving out PC sound only sets the option when the runtime accepts it. Otherwise the
    /// recording keeps PC sound. Returns false only when the section cannot be opened.
    /// </summary>
    public bool Start(bool mic, bool camera = false, bool pcSound = true)
        => Request(RequestStart,
                  (mic ? OptionMicrophone : 0u) |
                  (camera ? OptionCamera : 0u) |
                  (pcSound || !PcSoundOptional ? 0u : OptionNoPcSound));

    public bool Stop()
        => Request(RequestStop, 0);

    /// <summary>
    /// Returns null while the section is absent. Each call rewrites the preview and mode requests,
    /// so a caller that stops passing them returns the runtime to no preview and its default mode.
    /// </summary>
    public RecordingStatus? Poll(bool preview = false, CameraMode? cameraMode = null)
    {
        if (!Available)
        {
            return null;
        }

        var v = _view!;
        if (PreviewSupported)
        {
            v.Write(OffPreview, preview ? 1u : 0u);
        }
        var modes = CameraModesSupported;
        if (modes)
        {
            // Chosen mode, or 0x0 = the runtime's default.
            v.Write(OffCameraModeWidth, cameraMode?.Width ?? 0);
            v.Write(OffCameraModeHeight, cameraMode?.Height ?? 0);
        }

        // This is milliseconds since boot. Each poll and request refreshes it.
        v.Write(OffHeartbeat, Environment.TickCount64);

        CameraMode[]? resolutions = null;
        CameraMode? current = null;
        if (modes)
        {
            // The count comes from the other process, so it is clamped to the 8 slots the layout
            // has before any slot is read.
            var count = (int)Math.Min(v.ReadUInt32(OffCameraModeCount), CameraModesMax);
            resolutions = new CameraMode[count];
            for (var i = 0; i < count; i++)
            {
                resolutions[i] = new CameraMode(v.ReadUInt32(OffCameraModes + i * 8),
                                                v.ReadUInt32(OffCameraModes + i * 8 + 4));
            }

            var cw = v.ReadUInt32(OffCameraWidth);
            var ch = v.ReadUInt32(OffCameraHeight);
            // A zero side means the runtime reports no current resolution.
            current = cw > 0 && ch > 0 ? new CameraMode(cw, ch) : null;
        }

        var recording = v.ReadUInt32(OffState) == 1;
        var frames = v.ReadUInt32(OffFrames);
        var startedMs = v.ReadInt64(OffStartedMs);
        var path = ReadText(v, OffPath, PathChars);
        var error = ReadText(v, OffError, ErrorChars);
        // Older layouts have no camera field, and their camera state reads as Unknown.
        var camera = PreviewSupported ? v.ReadUInt32(OffCamera) : (uint)RecordingCamera.Unknown;
        return new RecordingStatus(recording, frames, startedMs, path, error,
            camera <= CameraValueMax ? (RecordingCamera)camera : RecordingCamera.Unknown,
            resolutions, current);
    }

    /// <summary>
    /// Options and request kind are written before the sequence is bumped. A reader that acts on a
    /// new sequence number then finds both already in place.
    /// </summary>
    private bool Request(uint request, uint options)
    {
        if (!Available)
        {
            return false;
        }

        var v = _view!;
        v.Write(OffHeartbeat, Environment.TickCount64);
        v.Write(OffOptions, options);
        v.Write(OffRequest, request);
        v.Write(OffRequestSeq, v.ReadInt64(OffRequestSeq) + 1);
        return true;
    }

    /// <summary>
    /// If the buffer holds no NUL, the whole buffer is taken as the text.
    /// </summary>
    private static string ReadText(MemoryMappedViewAccessor v, long offset, int chars)
    {
        var buf = new char[chars];
        v.ReadArray(offset, buf, 0, chars);
        var end = Array.IndexOf(buf, '\0');
        return new string(buf, 0, end < 0 ? chars : end);
    }

    private bool TryOpen()
    {
        try
        {
            // This throws when the runtime has not created the section. The catch below turns that
            // into "not available".
            var file = MemoryMappedFile.OpenExisting(_name, MemoryMappedFileRights.ReadWrite);
            var view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
            // A segment from an incompatible build: treat as absent rather than writing into it.
            if (view.ReadUInt32(OffMagic) != Magic || view.ReadUInt32(OffVersion) != Version)
            {
                view.Dispose();
                file.Dispose();
                return false;
            }
            // The file and the view are kept only after the header checks pass, so Available never
            // reports a foreign segment.
            _file = file;
            _view = view;
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// After disposal, Available tries to open the section again.
    /// </summary>
    public void Dispose()
    {
        _view?.Dispose();
        _file?.Dispose();
        _view = null;
        _file = null;
    }
}
