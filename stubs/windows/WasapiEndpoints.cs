// Stand-in (net10.0 only) for the Host's WasapiEndpoints, VB-Audio's CABLE Input over WASAPI:
// here "CABLE Input" is a WAV file that takes 48 kHz, 2-channel, 32-bit float frames in real time.
// The file is LANMERIA_CABLE_WAV, or cable-input.wav in the working directory; nothing records
// CABLE Output here.
using System.Buffers.Binary;
using LanmeRia.Core;

namespace LanmeRia.Host;

internal sealed class WasapiEndpoints : IMicEndpoints
{
    private readonly string path = Environment.GetEnvironmentVariable("LANMERIA_CABLE_WAV") is { Length: > 0 } set
        ? set : Path.GetFullPath("cable-input.wav");
    private bool opened;

    /// <summary>
    /// Never raised, unlike the Host's class, which raises it when an endpoint is added, removed or
    /// changes state.
    /// </summary>
    public event Action? Changed { add { } remove { } }

    /// <summary>
    /// Always true; the Host's class looks for CABLE Input among the active render endpoints.
    /// </summary>
    public bool Find() => true;

    public string Describe() => $"{VbCable.Input} (the WAV file {path})";

    public bool Captured() => false;

    public IReadOnlyList<uint> Capturers => [];

    /// <summary>The first stream starts the file afresh; later ones append to it.</summary>
    public IMicStream Open()
    {
        var stream = new WavStream(path, fresh: !opened);
        opened = true;
        return stream;
    }

    public void Dispose()
    {
    }

    private sealed class WavStream : IMicStream
    {
        private const int HeaderBytes = 44, PeriodMs = 10, BufferFrames = 4800;
        private readonly FileStream file;
        private readonly byte[] buffer;
        private readonly AutoResetEvent ready = new(false);
        private Timer? clock;
        private long startedAt, committed;

        public WavStream(string path, bool fresh)
        {
            file = new FileStream(path, fresh ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            if (file.Length < HeaderBytes) { file.SetLength(0); file.Write(Header(0)); }
            file.Seek(0, SeekOrigin.End);
            buffer = new byte[BufferFrames * Format.BlockAlign];
        }

        public MixFormat Format { get; } = new(48_000, 2, 32, SampleType.Float);

        public WaitHandle Ready => ready;

        public void Start()
        {
            startedAt = Environment.TickCount64;
            clock = new Timer(_ => ready.Set(), null, 0, PeriodMs);
        }

        public int Room()
        {
            // Paced by elapsed time rather than by a device's padding: 20 ms after Start, 960
            // frames are due.
            long due = (Environment.TickCount64 - startedAt) * Format.SampleRate / 1000;
            return (int)Math.Clamp(due - committed, 0, BufferFrames);
        }

        public Span<byte> Buffer(int frames) => buffer.AsSpan(0, frames * Format.BlockAlign);

        public void Commit(int frames)
        {
            file.Write(buffer, 0, frames * Format.BlockAlign);
            committed += frames;
        }

        /// <summary>The 44-byte header of a float WAV holding <paramref name="dataBytes"/>.</summary>
        private byte[] Header(long dataBytes)
        {
            var header = new byte[HeaderBytes];
            "RIFF"u8.CopyTo(header);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)(36 + dataBytes));
            "WAVEfmt "u8.CopyTo(header.AsSpan(8));
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), 16);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(20), 3); // IEEE float
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(22), (ushort)Format.Channels);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), (uint)Format.SampleRate);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(28), (uint)(Format.SampleRate * Format.BlockAlign));
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(32), (ushort)Format.BlockAlign);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(34), (ushort)Format.BitsPerSample);
            "data"u8.CopyTo(header.AsSpan(36));
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(40), (uint)dataBytes);
            return header;
        }

        public void Dispose()
        {
            clock?.Dispose();
            file.Seek(0, SeekOrigin.Begin);
            file.Write(Header(file.Length - HeaderBytes));
            file.Dispose();
            ready.Dispose();
        }
    }
}
