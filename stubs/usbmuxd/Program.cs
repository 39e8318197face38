// Stand-in for Apple's usbmux daemon: `--listen IP:PORT --device ID=IP:PORT [--device …]`, until Ctrl+C.
using System.Net;
using LanmeRia.Stubs.Usbmuxd;

var listen = new IPEndPoint(IPAddress.Loopback, 27015);
// Devices are TCP endpoints from the command line, not phones found over USB.
var devices = new Dictionary<int, IPEndPoint>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--listen":
            listen = IPEndPoint.Parse(args[i + 1]);
            break;
        case "--device" when args[i + 1].Split('=', 2) is [var id, var endpoint]:
            devices[int.Parse(id)] = IPEndPoint.Parse(endpoint);
            break;
        default:
            Console.Error.WriteLine("usage: usbmuxd --listen 127.0.0.1:27015 --device 1=127.0.0.1:8795 [--device …]");
            return 2;
    }
}

await using var daemon = new MuxDaemon(listen, devices, Console.Error.WriteLine);
daemon.Start();
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
