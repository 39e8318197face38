using System.Buffers.Binary;

namespace LanmeRia.Wire;

/// The one framing both ends of the cable use:
///
///   [u32 BE length][kind byte][body]
///
/// the length counting the kind byte and the body; a HELLO's body is json rather than a
/// native struct, deliberately: the phone is Kotlin, the computer is .NET, and a struct
/// would make them share a memory layout.
public static class UsbWire
{
    public const string Magic = "lanmeria-usb";
    public const int Version = 1;

    /// <summary>
    /// The u32 prefix, written big-endian on both ends.
    /// </summary>
    internal const int LengthBytes = 4;
    /// <summary>
    /// Room for an 8 MiB payload plus 4096 bytes for the rest of the JSON.
    /// </summary>
    public const int MaxBodyBytes = 8 * 1024 * 1024 + 4096;
}

/// What a malformed framed message is — a fact, so that turning it into a wire refusal
/// stays the host's business rather than living where the bytes are read.
public enum UsbWireError
{
    BadLength,
    Malformed,
}

public sealed class UsbWireException : Exception
{
    /// <summary>
    /// Length is only put in the message for BadLength; for Malformed it stays at zero.
    /// </summary>
    public UsbWireException(UsbWireError error, long length = 0)
        : base(error == UsbWireError.BadLength ? $"bad message length {length}" : "malformed message") { Error = error; Length = length; }

    public UsbWireError Error { get; }
    public long Length { get; }
}
