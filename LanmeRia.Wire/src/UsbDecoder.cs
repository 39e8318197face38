using System.Buffers.Binary;

namespace LanmeRia.Wire;

/// <summary>
/// Reads the cable's byte stream back into messages: the framing <c>UsbMessage.Writer.Finish</c>
/// writes, a u32 big-endian length counting the kind byte and the body, then the kind byte and
/// the body. A partial frame is kept for the next <see cref="Append" />.
/// </summary>
public sealed class UsbDecoder
{
    private byte[] pending = [];

    /// <summary>The messages completed by these bytes; a kind this revision does not know is
    /// passed over.</summary>
    /// <exception cref="UsbWireException">A length of 0 or over <see cref="UsbWire.MaxBodyBytes" />,
    /// or a malformed body.</exception>
    public IReadOnlyList<UsbMessage> Append(ReadOnlySpan<byte> bytes)
    {
        var data = pending.Length == 0 ? bytes.ToArray() : [.. pending, .. bytes];
        var messages = new List<UsbMessage>();
        var at = 0;
        while (data.Length - at >= UsbWire.LengthBytes)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
            if (length == 0 || length > UsbWire.MaxBodyBytes)
                throw new UsbWireException(UsbWireError.BadLength, length);
            if (data.Length - at - UsbWire.LengthBytes < length) break;

            var body = data.AsSpan(at + UsbWire.LengthBytes, (int)length);
            at += UsbWire.LengthBytes + (int)length;
            if (UsbMessage.Decode(body) is { } message) messages.Add(message);
        }

        pending = data[at..];
        return messages;
    }
}
