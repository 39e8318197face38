using System.Buffers.Binary;

namespace LanmeRia.Wire;

/// <summary>
/// usbmuxd's framing — a sixteen-byte little-endian header, then an XML property list —
/// and the requests sent on it: listen to the mux, list what is attached, and connect to a
/// device port. The Connect port travels big endian.
/// </summary>
public static class MuxProtocol
{
    public const int HeaderBytes = 16;

    /// <summary>
    /// The largest packet size, header included.
    /// </summary>
    public const int MaxPacketBytes = 1024 * 1024;

    internal const uint Version = 1;
    internal const uint PlistMessage = 8;

    public static byte[] ListenPacket(uint tag) => Packet(tag, new Dictionary<string, object>
    {
        ["MessageType"] = "Listen",
    });

    public static byte[] ListDevicesPacket(uint tag) => Packet(tag, new Dictionary<string, object>
    {
        ["MessageType"] = "ListDevices",
    });

    public static byte[] ConnectPacket(uint tag, int deviceId, ushort port) => Packet(tag, new Dictionary<string, object>
    {
        ["MessageType"] = "Connect",
        ["DeviceID"] = (long)deviceId,
        ["PortNumber"] = (long)BinaryPrimitives.ReverseEndianness(port),
    });

    static byte[] Packet(uint tag, Dictionary<string, object> fields)
    {
        // These identification fields are added to every request and overwrite any caller entries
        // that use the same keys.
        fields["ClientVersionString"] = "LanmeRia";
        fields["ProgName"] = "LanmeRia";
        fields["kLibUSBMuxVersion"] = 3L;
        var body = MuxPlist.Write(fields);
        var packet = new byte[HeaderBytes + body.Length];

        // The length field counts the whole packet, the 16-byte header included.
        BinaryPrimitives.WriteUInt32LittleEndian(packet, (uint)packet.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), Version);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), PlistMessage);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), tag);
        body.CopyTo(packet, HeaderBytes);

        return packet;
    }
}
