// Stand-in for Apple's usbmux daemon (Apple Mobile Device Service, TCP 127.0.0.1:27015 on Windows),
// written from what LanmeRia's MuxClient sends. Its "USB devices" are TCP endpoints on this machine:
// Listen answers Result 0 and one Attached per device; Connect opens the device's endpoint, answers
// Result 0 and relays bytes both ways, or Result 3 when the endpoint refuses.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace LanmeRia.Stubs.Usbmuxd;

public sealed class MuxDaemon : IAsyncDisposable
{
    private const int HeaderBytes = 16, MostBytes = 1024 * 1024;
    private const uint Version = 1, PlistMessage = 8;
    private const long BadDevice = 2, ConnectionRefused = 3;

    private readonly TcpListener listener;
    private readonly IReadOnlyDictionary<int, IPEndPoint> devices;
    private readonly Action<string>? log;
    private readonly CancellationTokenSource stopping = new();
    private Task? accepting;

    public MuxDaemon(IPEndPoint listen, IReadOnlyDictionary<int, IPEndPoint> devices, Action<string>? log = null)
    {
        listener = new TcpListener(listen);
        this.devices = devices;
        this.log = log;
    }

    /// <summary>Where it listens, once started.</summary>
    public IPEndPoint EndPoint => (IPEndPoint)listener.LocalEndpoint;

    public void Start()
    {
        listener.Start();
        accepting = AcceptAsync();
        log?.Invoke($"usbmuxd: listening at {EndPoint} with {devices.Count} device(s)");
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
                _ = ServeAsync(await listener.AcceptTcpClientAsync(stopping.Token));
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            try
            {
                while (await ReadPacketAsync(stream) is var (tag, fields))
                {
                    switch (fields.GetValueOrDefault("MessageType"))
                    {
                        case "Listen":
                            await WriteAsync(stream, tag, Result(0));
                            // Attached goes once per device right after Result 0, and no Detached
                            // ever follows, unlike Apple's daemon, which reports phones that
                            // leave.
                            foreach (var (id, endpoint) in devices)
                                await WriteAsync(stream, 0, Attached(id, endpoint));
                            log?.Invoke("usbmuxd: a client listens");
                            break;
                        case "Connect":
                            await ConnectAsync(stream, tag, fields);
                            return;
                        default:
                            await WriteAsync(stream, tag, Result(1));
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or FormatException or System.Xml.XmlException)
            {
                log?.Invoke($"usbmuxd: a client went away: {ex.Message}");
            }
        }
    }

    /// <summary>The port comes byte-swapped; the device's one endpoint stands for it.</summary>
    private async Task ConnectAsync(NetworkStream stream, uint tag, Dictionary<string, object> fields)
    {
        var id = (int)(long)fields.GetValueOrDefault("DeviceID", -1L);
        // The requested port is only logged: every Connect goes to the device's one endpoint,
        // where Apple's daemon connects to that port on the phone.
        var port = BinaryPrimitives.ReverseEndianness((ushort)(long)fields.GetValueOrDefault("PortNumber", 0L));
        if (!devices.TryGetValue(id, out var endpoint))
        {
            await WriteAsync(stream, tag, Result(BadDevice));
            return;
        }
        using var device = new TcpClient();
        try
        {
            await device.ConnectAsync(endpoint, stopping.Token);
        }
        catch (SocketException)
        {
            log?.Invoke($"usbmuxd: device {id} refused port {port}");
            await WriteAsync(stream, tag, Result(ConnectionRefused));
            return;
        }
        await WriteAsync(stream, tag, Result(0));
        log?.Invoke($"usbmuxd: relaying to device {id} port {port}");
        var phone = device.GetStream();
        // Either side closing ends the relay.
        await Task.WhenAny(Relay(stream, phone), Relay(phone, stream));
    }

    private async Task Relay(Stream from, Stream to)
    {
        try
        {
            await from.CopyToAsync(to, stopping.Token);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    private static Dictionary<string, object> Result(long number) => new() { ["MessageType"] = "Result", ["Number"] = number };

    private static Dictionary<string, object> Attached(int id, IPEndPoint endpoint) => new()
    {
        ["MessageType"] = "Attached",
        ["DeviceID"] = (long)id,
        ["Properties"] = new Dictionary<string, object>
        {
            ["ConnectionType"] = "USB",
            ["DeviceID"] = (long)id,
            ["SerialNumber"] = $"stand-in-{id}-{endpoint.Port}",
            ["ProductID"] = 0x12A8L,
        },
    };

    private async Task<(uint Tag, Dictionary<string, object> Fields)?> ReadPacketAsync(Stream stream)
    {
        var header = new byte[HeaderBytes];
        try
        {
            await stream.ReadExactlyAsync(header, stopping.Token);
        }
        catch (EndOfStreamException)
        {
            return null;
        }
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (length is < HeaderBytes or > MostBytes
            || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4)) != Version
            || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)) != PlistMessage)
            throw new FormatException("not a usbmux plist packet");
        var body = new byte[length - HeaderBytes];
        await stream.ReadExactlyAsync(body, stopping.Token);
        var dict = XDocument.Parse(Encoding.UTF8.GetString(body)).Root?.Element("dict")
            ?? throw new FormatException("no plist dict");
        return (BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(12)), ReadDict(dict));
    }

    private static Dictionary<string, object> ReadDict(XElement dict)
    {
        var fields = new Dictionary<string, object>();
        var items = dict.Elements().ToList();
        for (var i = 0; i + 1 < items.Count; i += 2)
            fields[items[i].Value] = items[i + 1].Name.LocalName switch
            {
                "integer" => long.Parse(items[i + 1].Value),
                "dict" => ReadDict(items[i + 1]),
                _ => items[i + 1].Value,
            };
        return fields;
    }

    private static XElement WriteDict(Dictionary<string, object> fields) =>
        new("dict", fields.SelectMany(field => new[]
        {
            new XElement("key", field.Key),
            field.Value switch
            {
                long number => new XElement("integer", number),
                Dictionary<string, object> inner => WriteDict(inner),
                var text => new XElement("string", text),
            },
        }));

    private async Task WriteAsync(Stream stream, uint tag, Dictionary<string, object> fields)
    {
        var body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + new XElement("plist", new XAttribute("version", "1.0"), WriteDict(fields)));
        var packet = new byte[HeaderBytes + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(packet, (uint)packet.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), Version);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), PlistMessage);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), tag);
        body.CopyTo(packet, HeaderBytes);
        await stream.WriteAsync(packet, stopping.Token);
    }

    public async ValueTask DisposeAsync()
    {
        await stopping.CancelAsync();
        listener.Stop();
        if (accepting is not null) await accepting;
        stopping.Dispose();
    }
}
