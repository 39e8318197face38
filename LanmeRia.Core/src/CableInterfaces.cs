using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LanmeRia.Wire;

namespace LanmeRia.Core;

/// <summary>
/// What the cable link needs from the program around it.
/// </summary>
public interface IHostIdentity
{
    /// <summary>This PC's id.</summary>
    string Id { get; }
    /// <summary>
    /// Name, Id, Kind and the signer's public key make up the hello sent on every connection.
    /// </summary>
    string Name { get; }
    string Kind { get; }
    /// <summary>
    /// The signer signs each challenge together with that hello.
    /// </summary>
    UsbSigner Signer { get; }
}

/// <summary>
/// Where the service hangs its answers.
/// </summary>
public interface ICableServices
{
    void SessionStarted(UsbMessage.Hello phone);
    void SessionEnded();
    /// <summary>
    /// The return value is a status sent back in the frame's acknowledgement, clamped to 0 to
    /// 65535.
    /// </summary>
    int Frame(UsbMessage.Frame frame);
    void Mic(ReadOnlyMemory<byte> body);
    (int Status, byte[] Body) Request(string method, string path);
}

/// <summary>
/// usbmux: its announcements, and a byte stream to a port on a device.
/// </summary>
public interface IMux
{
    IAsyncEnumerable<MuxMessage> WatchAsync(CancellationToken cancel);
    /// <summary>
    /// A failed connect to the phone's port should throw MuxConnectException, which is treated as
    /// the usual case of the app not running.
    /// </summary>
    Task<Stream> ConnectAsync(int deviceId, ushort port, CancellationToken cancel);
}

public enum MuxFailure
{
    NoDaemon,
    Refused,
    BadPacket,
}
