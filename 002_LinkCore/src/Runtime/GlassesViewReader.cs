using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;

namespace Link.Core.Runtime;

/// <summary>One complete frame: raw bytes still in the producer's format
/// (<c>GLASSES_VIEW_FORMAT_RGBA8_SRGB</c> in glasses_view_protocol.h). <c>Pixels</c> is the
/// reader's reused buffer, so its contents may change on the next <c>Poll</c>.</summary>
public sealed record GlassesViewFrame(long Seq, int Width, int Height, int Stride, byte[] Pixels);

/// <summary>
/// Maps the injector's <c>dorvivia-glasses-view</c> section and reports what the glasses
/// are showing. The layout mirrors glasses_view_protocol.h.
///
/// "Showing" comes from the producer's own <c>State</c> together with a frame published
/// during that state, so a stopped picture is not reported as alive.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class GlassesViewReader : IDisposable
{
    /// <summary>Same word the producer passes as its <c>section_name</c>; change one, change both.</summary>
    public const string SectionName = @"Local\dorvivia-glasses-view";

    /// <summary>ASCII "VGW1" in a uint32 read little-endian.</summary>
    const uint Magic = 0x31_57_47_56;
    const uint Version = 1;
    const uint FormatRgba8Srgb = 1;

    const long OffMagic =0, OffVersion = 4, OffSlotCount = 12, OffSlotBytes = 16, OffSlotOffset = 20;
    const long OffHeartbeat = 24, OffPublishSeq = 32, OffState = 40;
    const long OffViewerScale = 48, OffEyeWidth = 52, OffEyeHeight = 56;
    const long OffSlots = 64;
    const long SlotSize = 32;
    const long SlotSeq = 0, SlotWidth = 8, SlotHeight = 12, SlotStride = 16, SlotFormat = 20;

    readonly string _name;
    MemoryMappedFile? _file;
    MemoryMappedViewAccessor? _view;
    long _lastSeq;
    DateTime _lastFrameAt;
    bool _drewThisRun;

    /// <summary>How long a frame may go unnoticed before a "showing" state is
    /// reported as paused.</summary>
    internal TimeSpan StaleAfter { get; init; } = TimeSpan.FromSeconds(1.5);

    public int EyeWidth { get; private set; }
    public int EyeHeight { get; private set; }

    /// <summary>1..4, clamped and written on every poll.</summary>
    public int Scale { get; set; } = 1;

    public GlassesViewReader(string sectionName = SectionName) => _name = sectionName;

    /// <summary>
    /// Call this cyclically. It beats the heartbeat on every call, and returns a frame only
    /// when there is one the caller has not seen yet.
    /// </summary>
    public GlassesViewState Poll(out GlassesViewFrame? frame)
    {
        frame = null;
        if (_view == null && !TryOpen()) return GlassesViewState.NoRuntime;
        var v = _view!;

        // The heartbeat is written before anything else, so the producer sees a live viewer even
        // on polls that return no frame.
        v.Write(OffHeartbeat, Environment.TickCount64);
        // The clamp keeps the producer's scale in 1..4 whatever the caller set.
        v.Write(OffViewerScale, (uint)Math.Clamp(Scale, 1, 4));

        EyeWidth = (int)v.ReadUInt32(OffEyeWidth);
        EyeHeight = (int)v.ReadUInt32(OffEyeHeight);

        var drawing = v.ReadUInt32(OffState) == 1;
        var published = v.ReadInt64(OffPublishSeq);
        // A PublishSeq of 0 means nothing has been published yet. An unchanged one means the
        // caller already has that frame.
        if (published > 0 && published != _lastSeq && TryRead(v, published, out frame))
        {
            _lastSeq = published;
            _lastFrameAt = DateTime.UtcNow;
            // A frame counts toward "showing" only if it arrived while the state was drawing.
            _drewThisRun = drawing;
        }
        else if (!drawing)
        {
            // An idle runtime keeps the last PublishSeq in memory; a frame from before
            // the idle state must not count as drawn when drawing resumes.
            _drewThisRun = false;
        }
        // Without a frame published during the current drawing state, the last picture is not
        // reported at all, not even as paused.
        if (!drawing || !_drewThisRun) return GlassesViewState.NoPicture;
        return DateTime.UtcNow - _lastFrameAt < StaleAfter
            ? GlassesViewState.Showing
            : GlassesViewState.Paused;
    }

    bool TryOpen()
    {
        try
        {
            var file = MemoryMappedFile.OpenExisting(_name, MemoryMappedFileRights.ReadWrite);
            var view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
            // Both are checked once, at open. A section that fails the check is closed and
            // reopened on the next poll.
            if (view.ReadUInt32(OffMagic) != Magic || view.ReadUInt32(OffVersion) != Version)
            {
                // Layout mismatch: refuse outright rather than read the wrong slot.
                view.Dispose(); file.Dispose();
                return false;
            }
            _file = file; _view = view;
            return true;
        }
        catch (Exception e) when (e is FileNotFoundException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    // Copies before re-checking the slot's Seq, because the producer may be recycling it.
    // Length comes from the header, so the reader never needs to know the size.
    byte[]? _buffer;

    bool TryRead(MemoryMappedViewAccessor v, long seq, out GlassesViewFrame? frame)
    {
        frame = null;
        var count = v.ReadUInt32(OffSlotCount);
        // A zero slot count would divide by zero below.
        if (count == 0) return false;
        // Slots form a ring indexed by seq. For example, seq 7 with 3 slots uses slot 1, whose
        // header starts at 64 + 32 = 96.
        var slot = OffSlots + seq % count * SlotSize;
        if (v.ReadInt64(slot + SlotSeq) != seq || v.ReadUInt32(slot + SlotFormat) != FormatRgba8Srgb)
            return false;

        var w = (int)v.ReadUInt32(slot + SlotWidth);
        var h = (int)v.ReadUInt32(slot + SlotHeight);
        var pitch = (int)v.ReadUInt32(slot + SlotStride);
        // The row pitch may exceed width * 4. For example, a pitch of 7680 with 1080 rows gives
        // 8,294,400 bytes.
        var length = (long)pitch * h;
        var slotBytes = v.ReadUInt32(OffSlotBytes);
        // RGBA8 needs 4 bytes per pixel, so the pitch must cover a full row, and the frame must
        // fit in one slot.
        if (w <= 0 || h <= 0 || pitch < w * 4 || length > slotBytes)
            return false;   // a torn header; the producer's single writer will have it fixed

        // Pixel data lives in a separate area, with one slotBytes-sized block per ring slot.
        var off = v.ReadUInt32(OffSlotOffset) + seq % count * slotBytes;
        // The buffer is reallocated only when the frame size changes, which is why an earlier
        // frame's Pixels can be overwritten.
        if (_buffer == null || _buffer.Length != length) _buffer = new byte[length];
        v.ReadArray(off, _buffer, 0, (int)length);

        // The producer recycled the slot while it was being copied: drop the torn copy.
        if (v.ReadInt64(slot + SlotSeq) != seq) return false;

        frame = new GlassesViewFrame(seq, w, h, pitch, _buffer);
        return true;
    }

    public void Dispose()
    {
        // Fields are nulled so a later Poll reopens the section instead of using a disposed
        // accessor.
        _view?.Dispose();
        _file?.Dispose();
        _view = null; _file = null;
    }
}
