/*
 * Checks the cable wire format: one message of every kind is encoded into a single stream and
 * decoded back, first in one Append call and then one byte per Append call. It also checks how the
 * decoder treats bad lengths, unknown kinds and hellos with the wrong magic or version. The
 * hand-built frames below use a four-byte length that counts the kind byte plus the body, followed
 * by the kind byte and then the body.
 */
using System.Text;
using LanmeRia.Wire;

namespace LanmeRia.Tests;

public class CableMessageTests
{
    /// <summary>
    /// One message of each kind. Both the stream and the comparison follow this order.
    /// </summary>
    private static readonly UsbMessage[] Every =
    [
        new UsbMessage.Hello("Calletro’s iPhone", "phone-1", "abcd", "ios"),
        new UsbMessage.Frame(7, "front", "nominal", "low", new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }),
        new UsbMessage.FrameAck(7, 200),
        new UsbMessage.Mic([1, 2, 3]),
        new UsbMessage.Request(3, "GET", "/ping"),
        new UsbMessage.Reply(3, 200, Encoding.UTF8.GetBytes("{\"ok\":true}")),
        new UsbMessage.Beat(),
        new UsbMessage.Challenge(new byte[32]),
        new UsbMessage.Proof(new byte[64]),
        new UsbMessage.AskingOwner(),
        new UsbMessage.Declined(),
    ];

    private static byte[] Stream() => [.. Every.SelectMany(message => message.Encode())];

    private static void AssertSame(IReadOnlyList<UsbMessage> read)
    {
        Assert.Equal(Every.Length, read.Count);
        for (var i = 0; i < Every.Length; i++)
        {
            Assert.Equal(Every[i].GetType(), read[i].GetType());
            // Comparing the re-encoded bytes also checks byte-array payloads, whatever equality
            // the message types define.
            Assert.Equal(Every[i].Encode(), read[i].Encode());
        }
    }

    [Fact]
    public void Every_kind_reads_back_whole_and_a_byte_at_a_time()
    {
        AssertSame(new UsbDecoder().Append(Stream()));

        var decoder = new UsbDecoder();
        var read = new List<UsbMessage>();
        // Feeding one byte at a time makes the decoder keep partial frames across Append calls. It
        // must still yield the same messages in the same order.
        foreach (var b in Stream()) read.AddRange(decoder.Append([b]));
        AssertSame(read);
    }

    [Theory]
    [InlineData(new byte[] { 0, 0, 0, 0, 7 })]
    [InlineData(new byte[] { 0x7F, 0, 0, 0, 2 })]
    public void A_bad_length_throws(byte[] bytes)
    {
        // The first input declares a length of zero, which is too short for even the kind byte.
        // The second declares 0x7F000000 bytes.
        var error = Assert.Throws<UsbWireException>(() => new UsbDecoder().Append(bytes));
        Assert.Equal(UsbWireError.BadLength, error.Error);
    }

    [Fact]
    public void An_unknown_kind_is_passed_over()
    {
        // A length-2 frame holding kind 0x7E and one body byte, followed by a beat. Only the beat
        // comes out.
        byte[] stream = [0, 0, 0, 2, 0x7E, 1, .. new UsbMessage.Beat().Encode()];
        Assert.IsType<UsbMessage.Beat>(Assert.Single(new UsbDecoder().Append(stream)));
    }

    [Theory]
    [InlineData("""{"id":"p","magic":"other","name":"n","v":1}""")]
    [InlineData("""{"id":"p","magic":"lanmeria-usb","name":"n","v":2}""")]
    public void A_hello_with_a_wrong_magic_or_version_is_malformed(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        // The length byte counts the kind byte 0x01 plus the JSON body.
        byte[] frame = [0, 0, 0, (byte)(body.Length + 1), 0x01, .. body];
        var error = Assert.Throws<UsbWireException>(() => new UsbDecoder().Append(frame));
        Assert.Equal(UsbWireError.Malformed, error.Error);
    }
}
