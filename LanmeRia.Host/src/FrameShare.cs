using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace LanmeRia.Host;

/// <summary>
/// The shared-memory section the Host publishes the virtual camera's frames through: one header,
/// one NV12 frame, a sequence counter that is odd while a write is in progress, and an event set
/// after every frame. These values are the wire contract's, not this file's to choose.
/// </summary>
internal static class FrameShareLayout
{
    /// <summary>
    /// Global\ names the objects in the namespace shared by every session.
    /// </summary>
    public const string SectionName = @"Global\LanmeRiaCameraFrame";
    public const string EventName = @"Global\LanmeRiaCameraFrameReady";

    /// <summary>'CCF1' as little-endian bytes.</summary>
    public const uint Magic = 0x31464343;
    public const uint Version = 2;
    /// <summary>Only NV12 is on the wire.</summary>
    public const uint FormatNv12 = 1;
    /// <summary>The size every camera is built at.</summary>
    public const int Width = 1920, Height = 1080;
    /// <summary>The frame follows the 64-byte header.</summary>
    public const int FrameOffset = 0x40, FrameBytes = Width * Height * 3 / 2;
    /// <summary>
    /// 64 + 3,110,400 = 3,110,464 bytes.
    /// </summary>
    public const int SectionBytes = FrameOffset + FrameBytes;
    /// <summary>
    /// Watched takes a header count above this as implausible.
    /// </summary>
    public const uint MaxReaders = 64;

    /// <summary>
    /// The virtual camera's CLSID, as the registrar writes it and the camera's self-registration
    /// expects. Compared case-insensitively throughout.
    /// </summary>
    public static readonly Guid CameraClsid = new("04811075-62AB-4FEE-86CF-86D35FA8DF3F");

    /// <summary>A reader counts as watching while its last delivery is this recent.</summary>
    public static readonly TimeSpan LiveFor = TimeSpan.FromMilliseconds(2000);
}

/// <summary>
/// The Host's half: opens the section and its ready event, publishes frames under the sequence
/// counter, and reports the readers the section's header counts.
///
/// <para>All members serialize on one lock, so <see cref="Dispose"/> waits out an in-flight
/// <see cref="Write"/>.</para>
/// </summary>
public sealed class FrameShareWriter : IDisposable
{
    private readonly string sectionName;
    private readonly string eventName;
    private MemoryMappedFile? map;
    private MemoryMappedViewAccessor? view;
    private EventWaitHandle? ready;
    /// <summary>
    /// The view's base address, nonzero exactly while open. It is set last on open and cleared
    /// first on close, so IsOpen can read it without the lock.
    /// </summary>
    private nint basePointer;
    private int opens;
    private ulong lastWrittenSeq;
    /// <summary>
    /// The counter value this writer expects to find next; Judged only ever raises it.
    /// </summary>
    private ulong expectedSeq;
    private int foreignWrites;

    public FrameShareWriter() : this(FrameShareLayout.SectionName, FrameShareLayout.EventName)
    {
    }

    private readonly Lock gate = new();

    internal FrameShareWriter(string sectionName, string eventName)
    {
        this.sectionName = sectionName;
        this.eventName = eventName;
    }

    /// <summary>Why the last <see cref="TryOpen"/> failed, or <see langword="null"/>.</summary>
    public string? LastError { get; private set; }

    /// <summary>True between a successful <see cref="TryOpen"/> and <see cref="Dispose"/>.</summary>
    public bool IsOpen => Volatile.Read(ref basePointer) != 0;

    /// <summary>How many times the section and its event have been opened.</summary>
    internal int Opens => Volatile.Read(ref opens);

    /// <summary>The section's own reader count; 0 while closed.</summary>
    public unsafe uint Readers
    {
        get
        {
            lock (gate)
            {
                var header = Header;
                // Read under the lock, so Dispose cannot unmap the view mid-read.
                return header == null ? 0 : Volatile.Read(ref header->Readers);
            }
        }
    }

    /// <summary>
    /// A plausible number of readers is registered and one of them took a frame within
    /// <see cref="FrameShareLayout.LiveFor"/>.
    /// </summary>
    public unsafe bool Watched
    {
        get
        {
            lock (gate)
            {
                var header = Header;
                if (header == null)
                    return false;
                uint readers = Volatile.Read(ref header->Readers);
                // Zero means no reader is registered; a count above MaxReaders is taken as
                // implausible.
                if (readers == 0 || readers > FrameShareLayout.MaxReaders)
                    return false;
                long stamped = Volatile.Read(ref header->LastDeliveredQpc), age = Stopwatch.GetTimestamp() - stamped;
                // The limit is LiveFor in Stopwatch ticks: 2 * Frequency. A zero stamp means
                // nothing was delivered yet, and a negative age (a stamp ahead of now) is
                // rejected.
                return stamped != 0 && age >= 0 && age < FrameShareLayout.LiveFor.TotalSeconds * Stopwatch.Frequency;
            }
        }
    }

    /// <summary>The header's sequence counter; 0 while closed.</summary>
    public unsafe ulong Seq
    {
        get
        {
            lock (gate)
            {
                var header = Header;
                return header == null ? 0 : Volatile.Read(ref header->Seq);
            }
        }
    }

    /// <summary>The sequence number this writer last published.</summary>
    internal ulong LastWrittenSeq { get { lock (gate) return lastWrittenSeq; } }

    /// <summary>How often the counter was found moved by someone other than this writer.</summary>
    internal int ForeignWrites { get { lock (gate) return foreignWrites; } }

    /// <summary>Accepts a sequence number seen elsewhere as this writer's own, so it does not count as foreign.</summary>
    internal void Judged(ulong seq)
    {
        lock (gate)
        {
            // A seq lower than one already expected leaves expectedSeq unchanged.
            if (seq > expectedSeq)
                expectedSeq = seq;
        }
    }

    private unsafe FrameShareHeader* Header => (FrameShareHeader*)Volatile.Read(ref basePointer);

    /// <summary>
    /// Opens the existing section and its ready event and checks the header's layout. Idempotent.
    /// </summary>
    public unsafe bool TryOpen()
    {
        lock (gate)
        {
            if (basePointer != 0)
                return true;
            MemoryMappedFile? map = null;
            MemoryMappedViewAccessor? view = null;
            EventWaitHandle? ready = null;
            try
            {
                // OpenExisting, not Create: the section and its event are created elsewhere.
                map = MemoryMappedFile.OpenExisting(sectionName, MemoryMappedFileRights.ReadWrite);
                // The view spans exactly the header plus one frame.
                view = map.CreateViewAccessor(0, FrameShareLayout.SectionBytes, MemoryMappedFileAccess.ReadWrite);
                ready = EventWaitHandle.OpenExisting(eventName);
                byte* pointer = null;
                // AcquirePointer takes a reference on the view handle. The refusal path and
                // Dispose balance it with ReleasePointer.
                view.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);
                // The acquired pointer can sit before the requested offset because of allocation
                // alignment; PointerOffset steps to the section's first byte.
                pointer += view.PointerOffset;
                var header = (FrameShareHeader*)pointer;
                // A section with another layout is refused: writing into it would corrupt it.
                if (header->Magic != FrameShareLayout.Magic || header->Version != FrameShareLayout.Version
                    || header->Width != (uint)FrameShareLayout.Width || header->Height != (uint)FrameShareLayout.Height
                    || header->Format != FrameShareLayout.FormatNv12)
                {
                    view.SafeMemoryMappedViewHandle.ReleasePointer();
                    LastError = $"the section's header is not CCF1 version {FrameShareLayout.Version} NV12 1920x1080 (magic 0x{header->Magic:X8}, version {header->Version})";
                    ready.Dispose();
                    view.Dispose();
                    map.Dispose();
                    return false;
                }
                this.map = map;
                this.view = view;
                this.ready = ready;
                // Counts every successful open, including reopens after Dispose.
                opens++;
                LastError = null;
                // Published after the fields are set, so IsOpen turns true only on a complete
                // open.
                Volatile.Write(ref basePointer, (nint)pointer);
                return true;
            }
            catch (Exception ex) when (ex is FileNotFoundException or WaitHandleCannotBeOpenedException
                or UnauthorizedAccessException or IOException or ArgumentOutOfRangeException)
            {
                LastError = $"{ex.GetType().Name}: {ex.Message}";
                ready?.Dispose();
                view?.Dispose();
                map?.Dispose();
                return false;
            }
        }
    }

    /// <summary>
    /// Publishes one NV12 frame: the counter goes odd, the frame and its timestamp are written, the
    /// counter goes even again and the ready event is set.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="nv12"/> is not one NV12 frame.</exception>
    /// <exception cref="InvalidOperationException">The section is not open.</exception>
    public void Write(ReadOnlySpan<byte> nv12)
    {
        // The length is checked before the lock is taken.
        if (nv12.Length != FrameShareLayout.FrameBytes)
            throw new ArgumentException($"an NV12 frame is {FrameShareLayout.FrameBytes} bytes", nameof(nv12));
        lock (gate)
            WriteLocked(nv12);
    }

    private unsafe void WriteLocked(ReadOnlySpan<byte> nv12)
    {
        var header = Header;
        if (header == null)
            throw new InvalidOperationException("the section is not open");
        ulong seq = Volatile.Read(ref header->Seq);
        // A lastWrittenSeq of zero means this writer has not published yet, so there is nothing to
        // compare.
        if (lastWrittenSeq != 0 && seq != expectedSeq)
            foreignWrites++;
        // An odd counter is a write someone left unfinished: start from the next even one.
        if ((seq & 1) != 0)
            seq++;
        // Example: a found 7 is bumped to 8, goes odd at 9 and even at 10. A found 10 goes to 11,
        // then 12.
        Volatile.Write(ref header->Seq, seq + 1);
        // Volatile.Write only keeps earlier writes ahead of it. The full fence keeps the frame
        // copy from becoming visible before the odd counter.
        Interlocked.MemoryBarrier();
        nv12.CopyTo(new Span<byte>((byte*)header + FrameShareLayout.FrameOffset, FrameShareLayout.FrameBytes));
        header->QpcTime = Stopwatch.GetTimestamp();
        // A release write: the frame and QpcTime are visible before any reader sees the even
        // counter.
        Volatile.Write(ref header->Seq, seq + 2);
        lastWrittenSeq = seq + 2;
        expectedSeq = seq + 2;
        // Set only after the counter is even, so a woken reader finds a complete frame.
        ready!.Set();
    }

    /// <summary>Closes the section and its event; a no-op while closed.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (basePointer == 0)
                return;
            // Cleared first, so IsOpen reads false before the view is torn down.
            Volatile.Write(ref basePointer, (nint)0);
            // Balances TryOpen's AcquirePointer before the view is disposed.
            view!.SafeMemoryMappedViewHandle.ReleasePointer();
            ready!.Dispose();
            view.Dispose();
            map!.Dispose();
        }
    }
}

/// <summary>
/// The section's 64-byte header, which the camera object reads in the same layout:
/// offset 0 Magic, 4 Version, 8 Width, 12 Height, 16 Format, 20 Readers (u32 each);
/// 24 Seq (u64, odd while a write is in progress); 32 QpcTime, 40 LastDeliveredQpc (i64);
/// 48 to 63 unused. The frame follows at <see cref="FrameShareLayout.FrameOffset"/>.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 64)]
internal struct FrameShareHeader
{
    public uint Magic;
    public uint Version;
    public uint Width;
    public uint Height;
    public uint Format;
    public uint Readers;
    public ulong Seq;
    public long QpcTime;
    public long LastDeliveredQpc;
}
