/*
 * Exercises the headless host end to end over HTTP: pairing, a proof request, a frame on the frame
 * port, a ping, and unpairing. It then checks that an address proof does not depend on how the
 * address is spelled. Last, it checks which options the command-line parser accepts and the exact
 * messages it gives for refusals.
 */
using System.Net;
using System.Text.Json;
using LanmeRia.Host;
using LanmeRia.Wire;

namespace LanmeRia.Tests;

public class HeadlessHostTests
{
    [Fact]
    public async Task A_phone_pairs_proves_sends_a_frame_and_a_ping_and_unpairs()
    {
        await using var host = await TestHost.StartAsync();
        var (token, reply) = await host.PairAsync("phone-1");
        // The pairing reply gives the phone the host's public signing key.
        Assert.Equal(host.Runtime.Identity.Signer.PublicKeyHex, reply.GetProperty("key").GetString());

        using (var prove = new HttpRequestMessage(HttpMethod.Get, host.Commands("/prove")))
        {
            prove.Headers.Add("X-LanmeRia-Phone-Id", "phone-1");
            // The nonce is sent as 64 hex characters.
            prove.Headers.Add("X-LanmeRia-Nonce", new string('a', 64));
            Assert.Equal(HttpStatusCode.OK, (await host.Http.SendAsync(prove)).StatusCode);
        }

        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9];
        // The frame goes to the frame server's own port, with the same token as the commands.
        var frame = await host.SendAsync(HttpMethod.Post, $"http://127.0.0.1:{host.Runtime.Frames.Port}/frame", token, jpeg);
        Assert.Equal(HttpStatusCode.OK, frame.Status);
        var ping = await host.SendAsync(HttpMethod.Get, host.Commands("/ping"), token);
        Assert.Contains("\"ok\":true", ping.Body);

        var counters = host.Runtime.Frames.Snapshot();
        Assert.Equal(1, counters.Devices["phone-1"].Frames);
        // LatestBytes records the size of the last frame, 9 bytes here.
        Assert.Equal(jpeg.Length, counters.Devices["phone-1"].LatestBytes);
        Assert.True(host.Runtime.Link.Connected);

        await host.SendAsync(HttpMethod.Post, host.Commands("/unpair"), token);
        // After /unpair the same token is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.SendAsync(HttpMethod.Get, host.Commands("/ping"), token)).Status);
    }

    [Fact]
    public void An_address_proof_is_the_same_however_the_address_is_spelled()
    {
        var nonce = new string('a', 64);
        // Leading zeros in each octet are read as decimal, not octal, so both spellings give the
        // same address and the same proof.
        Assert.Equal(AddressProof.Reply("fp", nonce, "192.168.1.10", "pc"), AddressProof.Reply("fp", nonce, "192.168.001.010", "pc"));
        Assert.Equal("10.0.0.1", IpCanon.Canonical("010.000.000.001"));
    }

    [Fact]
    public void The_command_line_grammar_refuses_what_it_cannot_run()
    {
        var options = HostOptions.Parse(["--headless", "--seconds", "2", "--command-port", "18793", "--mux", "127.0.0.1:28015", "--no-camera"], out _);
        Assert.NotNull(options);
        // The port comes out of the mux endpoint, and seconds is parsed into a nullable double.
        Assert.Equal((true, 18793, 28015, true, (double?)2), (options.Headless, (int)options.CommandPort, options.Mux.Port, options.NoCamera, options.Seconds));
        Assert.Equal(InstallerStep.RemoveCamera, HostOptions.Parse(["--remove-camera"], out _)!.Installer);

        string[] refused =
        [
            Refusal("--headless", "--state"),
            Refusal("--headless", "--frame-port", "0"),
            Refusal("--headless", "--audio-port", "70000"),
            Refusal("--headless", "--mux", "127.0.0.1"),
            Refusal("--quit", "--tray"),
            Refusal("--no-camera"),
        ];
        // Each refusal has its own fixed message: a missing value, port 0 or 70000, a mux address
        // without a port, --quit combined with --tray, and --no-camera without --headless.
        Assert.Equal(["--state needs a value", "bad option --frame-port 0", "bad option --audio-port 70000",
            "bad option --mux 127.0.0.1", "--quit stands alone", "--no-camera is for --headless test hosts only"], refused);
    }

    private static string Refusal(params string[] args)
    {
        // A refused parse returns null and sets the error text.
        Assert.Null(HostOptions.Parse(args, out var error));
        return error!;
    }
}
