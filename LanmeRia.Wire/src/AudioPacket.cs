using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace LanmeRia.Wire;

/// <summary>Audio datagram framing: CCA1 with a pairing token, or CCD1 with a device name.</summary>
public static class AudioPacket
{
  const int MaxDeviceBytes = 64;

  readonly static UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

  /// <summary>The datagram LanmeRia frame length: a four-byte magic and a 32-byte token.</summary>
  public const int HeaderBytes = 36;

  static ReadOnlySpan<byte> Magic => "CCA1"u8;

  static ReadOnlySpan<byte> CableMagic => "CCD1"u8;

  /// <summary>The token and body of a CCA1 datagram; a null token when the header does not match.</summary>
  public static (PairingToken Token, ReadOnlyMemory<byte> Body) Open(ReadOnlyMemory<byte> datagram)
  {
    var bytes = datagram.Span;
    // A datagram that is only a header, with no body byte after it, is not treated as CCA1.
    if (bytes.Length <= HeaderBytes || !bytes.StartsWith(Magic))
      return (null, datagram);
    // The token is the 32 bytes right after the magic; 4 + 32 gives the 36-byte header.
    var token = PairingToken.FromBytes(bytes.Slice(Magic.Length, 32));
    return (token, datagram.Slice(HeaderBytes));
  }

  /// <summary>
  /// A CCA1 token, or else the device name of a CCD1 datagram, with the body that follows.
  /// </summary>
  public static (PairingToken Token, string Device, ReadOnlyMemory<byte> Body) OpenWithDevice(ReadOnlyMemory<byte> datagram)
  {
    var (token, body) = Open(datagram);
    if (token is not null) return (token, null, body);
    var bytes = datagram.Span;
    // A CCD1 header is the magic plus one length byte, then that many name bytes.
    var header = CableMagic.Length + 1;
    if (bytes.Length > header && bytes.StartsWith(CableMagic))
    {
      var length = bytes[CableMagic.Length];
      // The name length must be 1 to 64 bytes and at least one body byte must follow, e.g. length
      // 5 needs more than 10 bytes in all.
      if (length > 0 && length <= MaxDeviceBytes && bytes.Length > header + length)
        try
        {
          // Strict decoding throws on invalid UTF-8, so a malformed name falls through to the
          // no-header result.
          return (null, StrictUtf8.GetString(bytes.Slice(header, length)), datagram.Slice(header + length));
        }
        catch (DecoderFallbackException) { }
    }
    return (null, null, datagram);
  }

  /// <summary>
  /// A body: big-endian session and sequence, then the 16-bit samples, which C# views in place.
  /// </summary>
  public static bool TryParseBody(ReadOnlySpan<byte> body, out uint session, out uint seq, out ReadOnlySpan<short> samples)
  {
    // Eight bytes of session and sequence with no sample byte after them is refused.
    if (body.Length <= 8)
    {
      session = 0;
      seq = 0;
      samples = default;
      return false;
    }
    session = BinaryPrimitives.ReadUInt32BigEndian(body);
    seq = BinaryPrimitives.ReadUInt32BigEndian(body.Slice(4));
    var pcm = body.Slice(8);
    // The samples are reinterpreted in place as native shorts, so only a little-endian machine
    // reads them correctly.
    if (!BitConverter.IsLittleEndian)
      throw new PlatformNotSupportedException("LanmeRia audio needs a little-endian machine");
    // An odd trailing byte is dropped, so 9 bytes of PCM give 4 samples.
    samples = MemoryMarshal.Cast<byte, short>(pcm.Slice(0, pcm.Length & ~1));
    return true;
  }
}
