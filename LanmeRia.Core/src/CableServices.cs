using System.Text;
using LanmeRia.Wire;

namespace LanmeRia.Core;

/// <summary>What the cable's one peer reaches, and at what limit.</summary>
/// <remarks>
/// Frames, mic chunks and requests from the cable go to the same receivers and
/// command server the network uses.
/// </remarks>
public sealed class CableServices : ICableServices
{
    private FrameReceiver frames;
    private AudioReceiver audio;
    private CommandServer commands;

    /// <summary>
    /// The presence layer: how a cable session marks its phone seen.
    /// </summary>
    private PairingDesk desk;

    /// <summary>The largest mic body accepted, the most a UDP datagram can carry.</summary>
    public const int MostMicBytes = 65507;
    /// <summary>
    /// Incremented per cable session so AudioReceiver sees each session as a new source.
    /// </summary>
    private uint session;
    private string? phoneId;
    public CableServices(FrameReceiver frames, AudioReceiver audio, CommandServer commands, PairingDesk desk)
    {
        this.frames = frames; this.audio = audio; this.commands = commands; this.desk = desk;
    }

    /// <summary>A new cable session: a new session number, and the phone marked seen.</summary>
    public void SessionStarted(UsbMessage.Hello phone)
    {
        Interlocked.Increment(ref this.session);
        // Read without locks from other cable calls, hence the volatile access.
        Volatile.Write(ref this.phoneId, phone.Id);
        this.desk.CableSessionStarted(phone.Id);
        this.desk.HeardOnCable(phone.Id);
    }
    public void SessionEnded()
    {
        // After the session ends, frames and mic are attributed to the plain cable sender.
        Volatile.Write(ref this.phoneId, null);
        this.desk.CableSessionEnded();
    }

    public int Frame(UsbMessage.Frame frame) =>
        this.frames.AcceptCable(frame.Jpeg, frame.Mount, frame.Thermal, frame.Pressure,
            Volatile.Read(ref this.phoneId) ?? AudioReceiver.CableSender);

    public void Mic(ReadOnlyMemory<byte> body)
    {
        // Oversized bodies are dropped silently, keeping cable chunks within what the network path
        // could carry.
        if (body.Length > MostMicBytes) return;
        this.audio.AcceptCable(body, Volatile.Read(ref this.session),
            Volatile.Read(ref this.phoneId) ?? AudioReceiver.CableSender);
    }

    public (int Status, byte[] Body) Request(string method, string path)
    {
        var phoneId = Volatile.Read(ref this.phoneId);
        // Every cable request also marks the phone seen on the desk.
        if (phoneId is not null) this.desk.HeardOnCable(phoneId);
        var reply = this.commands.Route(new CommandRequest(method, path, phoneId, ReadOnlyMemory<byte>.Empty));
        return (reply.Status, Encoding.UTF8.GetBytes(reply.Body));
    }
}
