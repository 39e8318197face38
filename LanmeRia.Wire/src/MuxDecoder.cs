namespace LanmeRia.Wire;

using System.Buffers.Binary;

/// <summary>
/// Reassembles usbmux messages from the boundless byte stream a socket gives.
///
/// Kept apart from the socket so that a test can feed it bytes one at a time
/// and check that a message split across reads still arrives whole, without a
/// usbmuxd anywhere.
/// </summary>
public sealed class MuxDecoder
{
    private byte[] buffer = [];
    private int count;

    /// <summary>Whatever whole messages are now available, in arrival order.</summary>
    public IReadOnlyList<MuxMessage> Append(ReadOnlySpan<byte> data)
    {
        // Growth at least doubles, so feeding one byte at a time stays amortised linear rather
        // than reallocating on every read.
        if (this.count + data.Length > this.buffer.Length)
        {
            Array.Resize(ref this.buffer, Math.Max(this.count + data.Length, this.buffer.Length * 2));
        }
        data.CopyTo(this.buffer.AsSpan(this.count));
        this.count += data.Length;

        var messages = new List<MuxMessage>();
        var consumed = 0;
        // Fewer than sixteen bytes cannot hold a header yet, so the loop waits for more rather
        // than reading past the data.
        while (this.count - consumed >= MuxProtocol.HeaderBytes)
        {
            // BodyLength throws on a damaged header, and the buffer is left unshifted, so the
            // decoder should not be reused after a MuxWireException.
            var total = BodyLength(this.buffer.AsSpan(consumed, MuxProtocol.HeaderBytes)) + MuxProtocol.HeaderBytes;
            if (this.count - consumed < total)
            {
                break; // the rest of the message is still to come.
            }
            messages.Add(Message(this.buffer.AsSpan(consumed + MuxProtocol.HeaderBytes, total - MuxProtocol.HeaderBytes)));
            consumed += total;
        }
        // The unfinished tail moves to the front once per call, not once per message; a partial
        // header or body is kept for the next Append.
        this.buffer.AsSpan(consumed, this.count - consumed).CopyTo(this.buffer);
        this.count -= consumed;
        return messages;
    }

    /// <summary>The body length a 16-byte header announces, checked against the shape we know.</summary>
    public static int BodyLength(ReadOnlySpan<byte> header)
    {
        if (header.Length != MuxProtocol.HeaderBytes)
        {
            throw new MuxWireException($"a usbmux header is {MuxProtocol.HeaderBytes} bytes, not {header.Length}");
        }
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // An absurd length is how a stray writer announces itself; a usbmuxd
        // message is a few hundred bytes, never near a megabyte.
        if (length is < MuxProtocol.HeaderBytes or > MuxProtocol.MaxPacketBytes
            || BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) != MuxProtocol.Version
            || BinaryPrimitives.ReadUInt32LittleEndian(header[8..]) != MuxProtocol.PlistMessage)
        {
            throw new MuxWireException("not a usbmux plist packet");
        }
        // The cap keeps the cast in range: MaxPacketBytes fits an int, so the body length is never
        // negative or overflowing.
        return (int)length - MuxProtocol.HeaderBytes;
    }

    /// <summary>One message from its body.</summary>
    public static MuxMessage Message(ReadOnlySpan<byte> body)
    {
        var fields = MuxPlist.Parse(body);
        // The list rides under DeviceList rather than MessageType, so it is
        // looked for before MessageType.
        if (fields.TryGetValue("DeviceList", out var listValue)
            && listValue is List<object> entries
            && entries.TrueForAll(entry => entry is Dictionary<string, object>))
        {
            return new MuxMessage.DeviceList(
                entries.Cast<Dictionary<string, object>>()
                    .Select(Device)
                    .OfType<MuxDevice>()
                    .ToList());
        }
        if (!fields.TryGetValue("MessageType", out var typeValue) || typeValue is not string type)
        {
            throw new MuxWireException("no MessageType");
        }
        return type switch
        {
            "Result" => MuxPlist.Int(fields, "Number") is { } code
                ? new MuxMessage.Result((int)code)
                : throw new MuxWireException("Result without a Number"),
            "Attached" => Device(fields) is { } device
                ? new MuxMessage.Attached(device)
                : throw new MuxWireException("Attached without a DeviceID"),
            "Detached" => MuxPlist.Int(fields, "DeviceID") is { } id
                ? new MuxMessage.Detached((int)id)
                : throw new MuxWireException("Detached without a DeviceID"),
            _ => new MuxMessage.Other(type),
        };
    }

    private static MuxDevice? Device(
        Dictionary<string, object> fields)
    {
        // Without a DeviceID there is nothing to name the device by, so it is skipped; missing
        // Properties only leave the other fields empty.
        if (MuxPlist.Int(fields, "DeviceID") is not { } id)
        {
            return null;
        }
        var properties = fields.TryGetValue("Properties", out var value)
                         && value is Dictionary<string, object> found
            ? found
            : [];
        return new MuxDevice(
            (int)id,
            MuxPlist.String(properties, "ConnectionType") ?? "",
            MuxPlist.String(properties, "SerialNumber") ?? MuxPlist.String(properties, "UDID") ?? "",
            MuxPlist.Int(properties, "ProductID") is { } product ? (int)product : null);
    }
}
