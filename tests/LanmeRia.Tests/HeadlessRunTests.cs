/*
 * Runs the built host as a separate dotnet process in headless mode and feeds it studio commands
 * on standard input. It then checks the log on standard error, the single JSON summary line on
 * standard output, and the scene saved to settings.json in a temporary state directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace LanmeRia.Tests;

public class HeadlessRunTests
{
    private static int FreePort()
    {
        // Binding port 0 lets the OS choose a free port. The listener is released on return so the
        // child process can bind that port.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    [Fact]
    public async Task Studio_commands_on_stdin_then_stop_end_with_one_json_line()
    {
        var state = Directory.CreateTempSubdirectory("lanmeria-run-").FullName;
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "LanmeRia.dll"), "--headless", "--no-camera", "--state", state,
                     "--command-port", $"{FreePort()}", "--frame-port", $"{FreePort()}", "--audio-port", $"{FreePort()}", "--mux", "127.0.0.1:1", "--seconds", "30" })
            start.ArgumentList.Add(argument);
        using var run = Process.Start(start)!;
        // Standard error is read concurrently so that a full pipe cannot block the child while the
        // test writes input and reads output.
        var log = run.StandardError.ReadToEndAsync();
        // dance is not a command and must be logged as unknown. stop ends the run before the
        // 30-second limit.
        foreach (var line in new[] { "layout grid", "corner topLeft", "cut 1", "uncut", "camera phone-1 off", "dance", "stop" })
            await run.StandardInput.WriteLineAsync(line);
        var output = await run.StandardOutput.ReadToEndAsync();
        // Exit is bounded at 20 seconds, so a hung child fails the test instead of stalling it.
        await run.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal(0, run.ExitCode);
        var said = await log;
        foreach (var line in new[] { "pairing code: ", "studio: layout grid", "studio: corner topLeft", "studio: cut 1", "studio: uncut",
                     "studio: camera phone-1 off", "studio: unknown command dance", "studio: stop" })
            Assert.Contains(line, said);
        using var summary = JsonDocument.Parse(Assert.Single(output.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
        // No frames were sent, so the Frames counter is 0.
        Assert.Equal(1, summary.RootElement.GetProperty("Current").GetInt32());
        Assert.Equal(0, summary.RootElement.GetProperty("Counters").GetProperty("Frames").GetInt32());
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(state, "settings.json")));
        // The layout and corner commands survive in the saved scene.
        var scene = settings.RootElement.GetProperty("studioScene");
        Assert.Equal(("grid", "topLeft"), (scene.GetProperty("layout").GetString(), scene.GetProperty("corner").GetString()));
        Directory.Delete(state, recursive: true);
    }
}
