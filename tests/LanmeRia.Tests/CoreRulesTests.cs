/*
 * Covers host rules that need no phone link. It checks that the command server answers a request
 * head split over two reads, and that the daily update check runs only with the cable. It also
 * checks how a studio tap acts in each layout, how devices are listed, and that a listener can
 * shut down while a connection is still live. The remaining checks cover seats held by the mic
 * only up to a cap, and the mount-next reply forming one JSON object.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using LanmeRia.Core;
using LanmeRia.Wire;

namespace LanmeRia.Tests;

public class CoreRulesTests
{
    [Fact]
    public async Task A_request_head_that_arrives_in_two_reads_is_answered()
    {
        await using var host = await TestHost.StartAsync();
        var (token, _) = await host.PairAsync("phone-1");
        // NoDelay keeps the two writes from being held back and coalesced.
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        await socket.ConnectAsync(IPAddress.Loopback, host.Runtime.CommandServer.Port);
        await socket.SendAsync(Encoding.ASCII.GetBytes($"GET /ping HTTP/1.1\r\nX-LanmeRia-Token: {token}\r\n"));
        // The head lacks its closing blank line until the delayed CRLF below. The server has to
        // keep reading instead of answering a partial head.
        await Task.Delay(100);
        await socket.SendAsync("\r\n"u8.ToArray());
        using var reader = new StreamReader(new NetworkStream(socket));
        // ReadToEndAsync completes only when the server closes the connection after its reply.
        var answer = await reader.ReadToEndAsync();
        Assert.StartsWith("HTTP/1.1 200", answer);
        Assert.EndsWith("""{"ok":true,"app":"lanmeria"}""", answer);
    }

    /// <summary>
    /// Handler that counts requests, asserts that each one goes to LatestUrl, and answers with the
    /// given JSON.
    /// </summary>
    private sealed class Feed(string json) : HttpMessageHandler
    {
        public int Asked { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            Asked++;
            Assert.Equal(UpdateCheck.LatestUrl, request.RequestUri);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
        }
    }

    [Fact]
    public async Task The_update_check_offers_a_newer_version_once_a_day_and_only_with_the_cable()
    {
        // The feed's hash is 64 upper-case A characters. The offer is expected to carry it
        // lower-cased.
        var feed = new Feed($$"""{"version":"2.1.0","url":"https://updates.example/LanmeRia-2.1.0.msi","sha256":"{{new string('A', 64)}}"}""");
        var now = new DateTimeOffset(2026, 12, 13, 9, 0, 0, TimeSpan.Zero);
        var settings = new MemorySettings();
        var check = new UpdateCheck(new HttpClient(feed), () => now, settings) { Current = new Version(2, 0, 3) };

        // With no phone connected there is no offer. Asked ends at 2, so this call makes no
        // request.
        Assert.Null(await check.CheckIfDueAsync(phoneConnected: false));
        var offer = await check.CheckIfDueAsync(phoneConnected: true);
        Assert.Equal(new Version(2, 1, 0), offer!.Version);
        Assert.Equal(new string('a', 64), offer.Sha256);
        Assert.Equal(now, settings.LastUpdateCheck);

        // 23 hours after the recorded check is not yet due, but 25 hours is. Only the two due
        // checks reach the feed.
        now += TimeSpan.FromHours(23);
        Assert.Null(await check.CheckIfDueAsync(phoneConnected: true));
        now += TimeSpan.FromHours(2);
        Assert.NotNull(await check.CheckIfDueAsync(phoneConnected: true));
        Assert.Equal(2, feed.Asked);
    }

    [Theory]
    [InlineData(LayoutKind.PictureInPicture, true)]
    [InlineData(LayoutKind.MainStrip, true)]
    [InlineData(LayoutKind.Full, false)]
    [InlineData(LayoutKind.SideBySide, false)]
    [InlineData(LayoutKind.Grid, false)]
    public void A_tap_does_what_the_hint_says(LayoutKind layout, bool makesTheBigOne)
    {
        // With cameras a, b and c and a as main, only picture-in-picture and main strip have a
        // hint that mentions the big one.
        var studio = new StudioControl(new StudioScene { Layout = layout, Cameras = ["a", "b", "c"], Main = "a" });
        Assert.Equal(makesTheBigOne, StudioWords.Hint(studio.Scene, 3).Contains("big one"));

        studio.Tap("b");
        // In those two layouts a tap makes b the main and leaves no cut. In the others a stays
        // main and b becomes the cut.
        Assert.Equal(makesTheBigOne ? ("b", null) : ("a", "b"), (studio.Scene.Main, studio.Scene.Cut));

        // With a cut up, a tap moves the cut in any layout.
        studio.Cut(3);
        studio.Tap("a");
        Assert.Equal("a", studio.Scene.Cut);
    }

    [Fact]
    public void A_seated_device_gets_a_well_on_a_desk_holding_more_than_its_seats()
    {
        var studio = new StudioControl(new StudioScene { Cameras = ["a", "b", "c", "d"] });
        // Refresh lists e in Devices even though the scene already holds four cameras.
        studio.Refresh(["e"], _ => true, 1);
        Assert.Equal(["e"], studio.Devices);
    }

    [Fact]
    public async Task A_listener_stops_while_a_connection_is_still_served()
    {
        // RunContinuationsAsynchronously keeps the test's await from running inline inside the
        // handler's SetResult call.
        var served = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var loop = ListenerLoop.Tcp("test", async (socket, stop) =>
        {
            using (socket)
            {
                served.SetResult();
                // The handler waits only on the stop token. The test finishes only if DisposeAsync
                // cancels that token and returns while this connection is still open.
                await Task.Delay(Timeout.Infinite, stop);
            }
        });
        await loop.StartAsync(IPAddress.Loopback, 0, CancellationToken.None);
        using var phone = new Socket(SocketType.Stream, ProtocolType.Tcp);
        await phone.ConnectAsync(IPAddress.Loopback, loop.Port);
        await served.Task;
        await Task.Delay(100);
        await loop.DisposeAsync();
    }

    [Fact]
    public void The_mic_alone_holds_the_seats_a_plan_raised_until_its_cap()
    {
        var seats = new StudioSeats();
        var now = DateTimeOffset.UtcNow;
        seats.SetPlan("p", new VerifiedPlan("duo", 2, now.AddDays(30), "1"), null);
        // Plan p grants 2 seats while p is present.
        Assert.Equal(2, seats.Update(["p"], false, true, [], new HashSet<string>(), now));
        Assert.False(seats.HoldRestsOnMic);

        // The subscriber leaves while a call records the mic: the seats stay, resting on the mic.
        Assert.Equal(2, seats.Update([], false, true, [], new HashSet<string>(), now.AddSeconds(1)));
        Assert.True(seats.HoldRestsOnMic);

        // Once the hold has rested on the mic for longer than MicOnlyHoldCap, the seats fall to 1
        // and the hold no longer rests on the mic.
        Assert.Equal(1, seats.Update([], false, true, [], new HashSet<string>(), now + StudioGate.MicOnlyHoldCap + TimeSpan.FromSeconds(2)));
        Assert.False(seats.HoldRestsOnMic);
    }

    [Fact]
    public void The_mount_next_reply_is_one_json_object_with_or_without_guest_fields()
    {
        using var plain = JsonDocument.Parse(MountNext.Body("LAUNCH-1", true, ""));
        Assert.Equal("LAUNCH-1", plain.RootElement.GetProperty("launch").GetString());
        Assert.True(plain.RootElement.GetProperty("camera_off").GetBoolean());

        // ReplyFields' output is merged into the same JSON object, so ok, seats and plan are
        // top-level properties.
        using var guest = JsonDocument.Parse(MountNext.Body(null, false, GuestPass.ReplyFields(2, "aa.bb.cc")!));
        Assert.True(guest.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal(2, guest.RootElement.GetProperty("seats").GetInt32());
        Assert.Equal("aa.bb.cc", guest.RootElement.GetProperty("plan").GetString());
    }
}
