using System.Net;
using System.Net.Sockets;
using LanmeRia.Stubs.Usbmuxd;
using LanmeRia.Wire;

namespace LanmeRia.Tests;

/// <summary>A phone on the cable: the usbmux stand-in's device 1, listening where the host dials through it.</summary>
internal sealed class CablePhone : IAsyncDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly MuxDaemon daemon;
    private readonly UsbDecoder decoder = new();
    private readonly Queue<UsbMessage> read = new();
    private readonly byte[] buffer = new byte[64 * 1024];
    private TcpClient? client;
    private NetworkStream? stream;

    public CablePhone()
    {
        listener.Start();
        daemon = new MuxDaemon(new IPEndPoint(IPAddress.Loopback, 0), new Dictionary<int, IPEndPoint> { [1] = (IPEndPoint)listener.LocalEndpoint });
        daemon.Start();
    }

    public IPEndPoint Mux => daemon.EndPoint;

    /// <summary>Takes the host's connection and reads its Hello.</summary>
    public async Task<UsbMessage.Hello> AcceptAsync()
    {
        client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        stream = client.GetStream();
        return Assert.IsType<UsbMessage.Hello>(await ReadAsync());
    }

    public Task SendAsync(UsbMessage message) => stream!.WriteAsync(message.Encode()).AsTask();

    /// <summary>The host's next message other than a beat; null once the host has closed the link.</summary>
    public async Task<UsbMessage?> ReadAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            while (read.TryDequeue(out var message))
                if (message is not UsbMessage.Beat) return message;
            int n;
            try { n = await stream!.ReadAsync(buffer, timeout.Token); }
            catch (IOException) { return null; }
            if (n == 0) return null;
            foreach (var message in decoder.Append(buffer.AsSpan(0, n))) read.Enqueue(message);
        }
    }

    /// <summary>Beats for a while, as a phone holding the link does; false once the host has closed it.</summary>
    public async Task<bool> HoldAsync(TimeSpan span)
    {
        for (var end = DateTime.UtcNow + span; DateTime.UtcNow < end; await Task.Delay(500))
        {
            try { await SendAsync(new UsbMessage.Beat()); }
            catch (IOException) { return false; }
        }
        // What the host sent meanwhile is passed over; the link is open while reading does not end.
        using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        try
        {
            while (await stream!.ReadAsync(buffer, wait.Token) > 0) { }
            return false;
        }
        catch (OperationCanceledException) { return true; }
        catch (IOException) { return false; }
    }

    public async ValueTask DisposeAsync()
    {
        client?.Dispose();
        listener.Stop();
        await daemon.DisposeAsync();
    }
}
