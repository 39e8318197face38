using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace LanmeRia.Wire;

/// <summary>A message on the cable. Every one encodes to exactly one
/// protected frame (<see cref="Encode" />).</summary>
/// <remarks>
/// An abstract record on purpose: pattern matching against it must be
/// exhaustive, and every message type is a first-class value the tests
/// (and <c>Exchange</c>) hold.
/// </remarks>
public abstract record UsbMessage
{
    private enum UsbKind : byte
    {
        Hello = 0x01,
        Frame = 0x02,
        FrameAck = 0x03,
        Mic = 0x04,
        Request = 0x05,
        Reply = 0x06,
        Beat = 0x07,
        Challenge = 0x08,
        Proof = 0x09,
        AskingOwner = 0x0A,
        Declined = 0x0B,
    }

    /// <summary>
    /// The private constructor means only the nested records can derive, which keeps the set of
    /// message types closed to this file.
    /// </summary>
    private UsbMessage()
    {
    }

    public abstract byte[] Encode();

    /// <summary>
    /// Pair-up. Wire kind <c>0x01</c>. Fields are HELLO fields (<see
    /// cref="UsbHello" />), so the Name/Id bounds live in one place.
    /// </summary>
    public sealed record Hello(string Name, string Id, string Key, string? Kind)
        : UsbMessage
    {
        /// <summary>
        /// Restated only to make Key settable with init; the primary constructor alone gives a
        /// get-only positional property that the record already exposes.
        /// </summary>
        public string Key { get; init; } = Key;

        public string? Kind { get; init; } = Kind;

        /// <summary>Bounded at encode: as the initiator's Hello is signed
        /// into the HANDSHAKE transcript, both sides must emit the same
        /// bytes or the proof check fails.</summary>
        public string Name { get; } = UsbHello.Cut(Name);

        public string Id { get; } = UsbHello.Cut(Id);

        public override byte[] Encode()
        {
            var body = WireJson.Write(w =>
            {
                w.WriteString("id", Id);
                // An empty key is left out of the JSON entirely, so it round-trips as the empty
                // string the decoder supplies for a missing key.
                if (Key.Length > 0) { w.WriteString("key", Key); }
                if (Kind is not null) { w.WriteString("kind", Kind); }
                // Properties are written in alphabetical order; since this Hello is signed into a
                // transcript, reordering these lines changes the bytes both sides must agree on.
                w.WriteString("magic", UsbWire.Magic);
                w.WriteString("name", Name);
                w.WriteNumber("v", UsbWire.Version);
            });

            return new Writer(UsbKind.Hello).Bytes(body).Finish();
        }
    }

    /// <summary>
    /// Owner-key proof challenge. Wire kind <c>0x08</c>. The responder
    /// accepts the first such challenge on a connection only; only the
    /// connection initiator may request a proof of the host's owner key.
    /// </summary>
    public sealed record Challenge(byte[] Nonce) : UsbMessage
    {
        public byte[] Nonce { get; init; } = Nonce;

        public override byte[] Encode() =>
            new Writer(UsbKind.Challenge).Bytes(Nonce).Finish();
    }

    /// <summary>
    /// Owner-key proof. Wire kind <c>0x09</c>. The responder accepts the
    /// first such proof on a connection only.
    /// </summary>
    public sealed record Proof(byte[] Signature) : UsbMessage
    {
        public byte[] Signature { get; init; } = Signature;

        public override byte[] Encode() =>
            new Writer(UsbKind.Proof).Bytes(Signature).Finish();
    }

    /// <summary>
    /// Live owner link: the host asks its configured owner which hidden
    /// camera should join. Wire kind <c>0x0A</c>. The device accepts it once,
    /// only from the owner of a pending invite, and holds the USB connection
    /// on a consent screen until the live user answers.
    /// </summary>
    public sealed record AskingOwner() : UsbMessage
    {
        public override byte[] Encode() => new Writer(UsbKind.AskingOwner).Finish();
    }

    /// <summary>
    /// The owner declined a pending provisioning invite. Wire kind <c>0x0B</c>,
    /// body empty. The device then aborts locally; the host only learns the
    /// result through its link timeout (a decline is not proof the user was
    /// asked).
    /// </summary>
    public sealed record Declined() : UsbMessage
    {
        public override byte[] Encode() => new Writer(UsbKind.Declined).Finish();
    }

    /// <summary>
    /// One JPEG frame. Wire kind <c>0x02</c>. <c>Seq</c> identifies the frame
    /// for its <see cref="FrameAck" />; the remaining fields are exactly the
    /// <c>camera-state</c> surface features the host builds an MCAP message
    /// from, so the host needs no second channel beside the JPEG.
    /// </summary>
    public sealed record Frame(
        uint Seq,
        string Mount,
        string Thermal,
        string Pressure,
        ReadOnlyMemory<byte> Jpeg
    ) : UsbMessage
    {
        public override byte[] Encode() => new Writer(UsbKind.Frame)
            .U32(Seq).Short(Mount).Short(Thermal).Short(Pressure)
            .Bytes(Jpeg.Span).Finish();
    }

    /// <summary>
    /// Frame acknowledgement. Wire kind <c>0x03</c>, body <c>u32 seq,
    /// u16 status</c>. The device treats every field as untrusted until the
    /// session's authenticated declaration says the peer may be a host.
    /// </summary>
    public sealed record FrameAck(uint Seq, ushort Status) : UsbMessage
    {
        public override byte[] Encode() =>
            new Writer(UsbKind.FrameAck).U32(Seq).U16(Status).Finish();
    }

    /// <summary>
    /// One microphone datagram (a DTLS <c>ApplicationData</c> record). Wire
    /// kind <c>0x04</c>. Opaque to the device: it forwards, never decodes.
    /// </summary>
    public sealed record Mic(byte[] Datagram) : UsbMessage
    {
        public override byte[] Encode() =>
            new Writer(UsbKind.Mic).Bytes(Datagram).Finish();
    }

    /// <summary>
    /// One HTTP-shaped request over HOLD RX. Wire kind <c>0x05</c>, body
    /// <c>u32 id, short method, path bytes</c> (path raw, to end).
    /// </summary>
    public sealed record Request(uint Id, string Method, string Path) : UsbMessage
    {
        public override byte[] Encode() => new Writer(UsbKind.Request)
            .U32(Id).Short(Method).Bytes(Encoding.UTF8.GetBytes(Path)).Finish();
    }

    /// <summary>
    /// One HTTP-shaped response over HOLD TX. Wire kind <c>0x06</c>, body
    /// <c>u32 id, u16 status, response JSON bytes</c> (to end).
    /// </summary>
    public sealed record Reply(uint Id, ushort Status, byte[] Body) : UsbMessage
    {
        public override byte[] Encode() => new Writer(UsbKind.Reply)
            .U32(Id).U16(Status).Bytes(Body).Finish();
    }

    /// <summary>
    /// Idle keepalive. Wire kind <c>0x07</c>, empty body.
    /// </summary>
    public sealed record Beat() : UsbMessage
    {
        public override byte[] Encode() => new Writer(UsbKind.Beat).Finish();
    }

    /// <summary>
    /// Decodes one plaintext USB message body.
    /// </summary>
    /// <returns>The message, or <c>null</c> for an unknown kind (a peer on a
    /// newer revision, which the caller ignores).</returns>
    /// <exception cref="UsbWireException">The body is empty or structurally
    /// malformed; the connection is torn down.</exception>
    internal static UsbMessage? Decode(ReadOnlySpan<byte> body)
    {
        var reader = new Reader(body);
        // An empty body throws Malformed here, before any kind is read; a kind byte with no enum
        // member falls through to the default branch and yields null, not an error.
        switch ((UsbKind)reader.U8())
        {
            case UsbKind.Hello:
                return DecodeHello(reader.Rest());
            case UsbKind.Challenge:
                return new Challenge(reader.Rest().ToArray());
            case UsbKind.Proof:
                return new Proof(reader.Rest().ToArray());
            // The body is not checked, so trailing bytes after these empty-body kinds are accepted
            // and dropped.
            case UsbKind.AskingOwner:
                return new AskingOwner();
            case UsbKind.Declined:
                return new Declined();
            case UsbKind.Frame:
                // The sequence number is read into a local first so that it is taken before the
                // three short strings, matching the order Encode writes them.
                var seq = reader.U32();

                return new Frame(
                    seq,
                    reader.Short(),
                    reader.Short(),
                    reader.Short(),
                    reader.Rest().ToArray());
            case UsbKind.FrameAck:
                // Any bytes after the status are ignored rather than rejected.
                return new FrameAck(reader.U32(), reader.U16());
            case UsbKind.Mic:
                return new Mic(reader.Rest().ToArray());
            case UsbKind.Request:
                // Id and method are pulled into locals so they are read ahead of the path; putting
                // these reads inside the constructor call would hide the order the wire depends
                // on.
                var id = reader.U32();
                var method = reader.Short();

                return new Request(id, method, Encoding.UTF8.GetString(reader.Rest()));
            case UsbKind.Reply:
                var replyId = reader.U32();
                var status = reader.U16();

                return new Reply(replyId, status, reader.Rest().ToArray());
            case UsbKind.Beat:
                return new Beat();
            default:
                return null;
        }
    }

    /// <summary>Decodes the HELLO JSON body. Every failure — invalid UTF-8,
    /// invalid JSON, wrong shape — is <see cref="UsbWireError.Malformed" />: a
    /// throwing decoder would surface as an unhandled exception at the cable
    /// seam rather than the typed failure the caller handles.</summary>
    private static Hello DecodeHello(ReadOnlySpan<byte> json)
    {
        try
        {
            using var document = JsonDocument.Parse(json.ToArray());
            var fields = document.RootElement;

            // The version is compared as a number, so 1 and 1.0 both pass, while "1" as a string
            // fails the ValueKind check.
            if (fields.ValueKind != JsonValueKind.Object
                || StringField(fields, "magic") != UsbWire.Magic
                || !fields.TryGetProperty("v", out var version)
                || version.ValueKind != JsonValueKind.Number
                || version.GetDouble() != UsbWire.Version
                || StringField(fields, "name") is not string name
                || StringField(fields, "id") is not string id
                || !UsbHello.Fits(name)
                || !UsbHello.Fits(id))
            {
                throw new UsbWireException(UsbWireError.Malformed);
            }

            // An absent or non-string key becomes the empty string, which Encode then leaves out;
            // a non-string kind decodes as null.
            return new Hello(name, id, StringField(fields, "key") ?? "",
                StringField(fields, "kind"));
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            throw new UsbWireException(UsbWireError.Malformed);
        }
    }

    /// <summary>A field the peer may omit, which parses as absent (not as an
    /// error).</summary>
    private static string? StringField(JsonElement fields, string name) =>
        fields.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>Builds a body behind a big-endian length prefix.</summary>
    private sealed class Writer
    {
        private readonly ArrayBufferWriter<byte> buffer = new();

        public Writer(UsbKind kind)
        {
            // The four placeholder bytes keep the kind byte at offset 4, so Finish can write the
            // length over them without shifting the body.
            buffer.Write<byte>([0, 0, 0, 0]); // length prefix, patched by Finish
            buffer.Write<byte>([(byte)kind]);
        }

        public Writer U16(ushort value)
        {
            BinaryPrimitives.WriteUInt16BigEndian(buffer.GetSpan(2), value);
            buffer.Advance(2);

            return this;
        }

        public Writer U32(uint value)
        {
            BinaryPrimitives.WriteUInt32BigEndian(buffer.GetSpan(4), value);
            buffer.Advance(4);

            return this;
        }

        public Writer Short(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Text longer than 255 UTF-8 bytes is silently truncated so the length still fits one
            // byte; the cut may split a multi-byte character, which the decoder then turns into a
            // replacement character.
            var length = Math.Min(bytes.Length, 255);

            buffer.Write<byte>([(byte)length]);
            buffer.Write<byte>(bytes.AsSpan(0, length));

            return this;
        }

        public Writer Bytes(ReadOnlySpan<byte> bytes)
        {
            buffer.Write(bytes);

            return this;
        }

        public byte[] Finish()
        {
            var encoded = buffer.WrittenSpan.ToArray();

            // The prefix counts every byte after itself, kind byte included: an empty-body Beat
            // encodes as 00 00 00 01 07, and a Frame with three empty shorts and no JPEG has a
            // prefix of 1 + 4 + 3 = 8.
            BinaryPrimitives.WriteUInt32BigEndian(encoded, (uint)(encoded.Length - 4));

            return encoded;
        }
    }

    /// <summary>Parses a body. Any overrun is <see cref="UsbWireError.Malformed" />.</summary>
    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> data;

        private int at;

        public Reader(ReadOnlySpan<byte> data)
        {
            at = 0;
            this.data = data;
        }

        public byte U8()
        {
            if (at >= data.Length)
            {
                throw new UsbWireException(UsbWireError.Malformed);
            }

            return data[at++];
        }

        /// <summary>
        /// The two reads happen left to right, so the first byte is the high one: 0x01 0x2C reads
        /// as 300.
        /// </summary>
        public ushort U16() => (ushort)((U8() << 8) | U8());

        /// <summary>
        /// Built from two big-endian halves, so 00 00 01 2C reads as 300, matching
        /// WriteUInt32BigEndian in the writer.
        /// </summary>
        public uint U32() => ((uint)U16() << 16) | U16();

        public string Short()
        {
            var length = U8();

            // A length byte that runs past the end of the data is rejected before slicing, so a
            // truncated body fails as Malformed rather than with an out-of-range exception.
            if (data.Length - at < length)
            {
                throw new UsbWireException(UsbWireError.Malformed);
            }

            var text = Encoding.UTF8.GetString(data.Slice(at, length));
            at += length;

            return text;
        }

        /// <summary>
        /// Everything after the cursor, possibly empty; trailing fields such as the JPEG, path and
        /// reply body have no length of their own and run to the end.
        /// </summary>
        public readonly ReadOnlySpan<byte> Rest() => data[at..];
    }
}
