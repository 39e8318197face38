/*
 * Tests the phone microphone path. UDP audio packets go through the host into a WAV capture of
 * what it plays, and the capture is checked. Other tests cover the jitter buffer's ordering,
 * duplicate dropping and gap filling, the choice of the cable endpoint, and the pump's sample
 * encoding for each mix format. The last test mixes two phones under a two-seat plan.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using LanmeRia.Core;
using LanmeRia.Host;

namespace LanmeRia.Tests;

public class MicTests
{
    /// <summary>
    /// A 48 kHz sine of amplitude 12000. Starting at sample index from keeps consecutive packets
    /// phase-continuous.
    /// </summary>
    private static short[] Tone(double hz, int from, int count) =>
        [.. Enumerable.Range(from, count).Select(i => (short)(12000 * Math.Sin(2 * Math.PI * hz * i / 48000)))];

    [Fact]
    public async Task The_phones_mic_plays_into_CABLE_Input_until_mic_off()
    {
        var wav = Path.GetTempFileName();
        // With this variable set, the output ends up in the file, which is read after the host is
        // disposed.
        Environment.SetEnvironmentVariable("LANMERIA_CABLE_WAV", wav);
        try
        {
            await using (var host = await TestHost.StartAsync())
            {
                var (token, _) = await host.PairAsync("phone-a");
                using var udp = new UdpClient();
                var started = DateTime.UtcNow;
                uint seq = 1;
                async Task SendAsync(int packets)
                {
                    for (var i = 0; i < packets; i++, seq++)
                    {
                        var pcm = Tone(440, (int)(seq - 1) * 480, 480);
                        // The sequence goes into the zero bytes at offset 40 and the 480 samples
                        // start at offset 44. This layout assumes the token decodes to 32 bytes
                        // after the 4-byte magic.
                        byte[] datagram = [.. "CCA1"u8, .. Convert.FromHexString(token), 0, 0, 0, 7, 0, 0, 0, 0, .. new byte[960]];
                        BinaryPrimitives.WriteUInt32BigEndian(datagram.AsSpan(40), seq);
                        for (var s = 0; s < 480; s++) BinaryPrimitives.WriteInt16LittleEndian(datagram.AsSpan(44 + s * 2), pcm[s]);
                        await udp.SendAsync(datagram, "127.0.0.1", host.Runtime.Audio.Port);
                        // Packets are paced 10 ms apart from the start, which matches 480 samples
                        // at 48 kHz, so 100 packets last one second.
                        var due = started + TimeSpan.FromMilliseconds(seq * 10) - DateTime.UtcNow;
                        if (due > TimeSpan.Zero) await Task.Delay(due);
                    }
                }
                await SendAsync(100);
                await host.SendAsync(HttpMethod.Post, host.Commands("/mic/off"), token);
                await SendAsync(50);
                // Gives the host time to play what it buffered before disposal ends the capture.
                await Task.Delay(1200);
            }

            var bytes = await File.ReadAllBytesAsync(wav);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
            // The header is 44 bytes long, and the data size at offset 40 must equal the rest of
            // the file.
            Assert.Equal(bytes.Length - 44, BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(40)));
            // Samples are 32-bit floats with two channels interleaved, so the even indices are the
            // left channel.
            var left = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes.AsSpan(44)).ToArray().Where((_, i) => i % 2 == 0).ToArray();
            var heard = left.Where(sample => Math.Abs(sample) > 1e-4).ToArray();
            // Most of the second before /mic/off, and none of what came after it.
            Assert.InRange(heard.Length, 24_000, 48_000);
            var crossings = heard.Zip(heard.Skip(1)).Count(pair => pair.First < 0 != pair.Second < 0);
            // A sine crosses zero twice per cycle, so crossings / 2 / seconds heard should be near
            // 440 Hz.
            Assert.InRange(crossings / 2.0 / (heard.Length / 48000.0), 420, 460);
            // 12000/32768 is about 0.366 of full scale, and a sine's RMS is that divided by the
            // square root of 2, about 0.26.
            Assert.InRange(Math.Sqrt(heard.Average(s => s * s)), 0.2, 0.3);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LANMERIA_CABLE_WAV", null);
            File.Delete(wav);
        }
    }

    [Fact]
    public void The_jitter_buffer_keeps_order_drops_duplicates_and_fills_gaps()
    {
        var buffer = new JitterBuffer(0);
        buffer.Push(1, 1, Enumerable.Repeat((short)1000, 960).ToArray());
        buffer.Push(1, 3, Enumerable.Repeat((short)3000, 960).ToArray());
        buffer.Push(1, 2, Enumerable.Repeat((short)2000, 960).ToArray());   // late
        buffer.Push(1, 3, Enumerable.Repeat((short)3000, 960).ToArray());   // again
        // Sequence 2 arrives after 3 and is dropped as late. The second 3 is dropped as a
        // duplicate.
        Assert.Equal(2, buffer.Dropped);

        var played = new short[3 * 960];
        // Three packets' worth of samples: packet 1, the filled gap where packet 2 would go, then
        // packet 3.
        Assert.Equal(played.Length, buffer.Pull(played));
        Assert.All(played[..960], sample => Assert.Equal(1000, sample));
        // The gap: faded out of the last packet, silence, faded into the next.
        Assert.InRange(played[960], 1, 999);
        Assert.Equal(0, played[960 + 480]);
        Assert.InRange(played[2 * 960 - 1], 1, 2999);
        Assert.All(played[(2 * 960)..], sample => Assert.Equal(3000, sample));
    }

    [Fact]
    public void The_cable_is_picked_among_endpoints_that_list_no_adapter()
    {
        VbCable.Endpoint[] render = [new("speakers", "Speakers", null, VbCable.Speakers), new("cable", VbCable.Input, VbCable.Adapter, VbCable.Speakers)];
        // Of the two render endpoints, only the second carries the cable's input name and adapter.
        // That one is the pick.
        Assert.Equal("cable", VbCable.PickInput(render)?.Id);
    }

    [Theory]
    [InlineData(SampleType.Float, 32, new byte[] { 0, 0, 0, 0x3F, 0, 0, 0, 0x3F })]
    [InlineData(SampleType.Int, 16, new byte[] { 0, 0x40, 0, 0x40 })]
    [InlineData(SampleType.Int, 24, new byte[] { 0, 0, 0x40, 0, 0, 0x40 })]
    [InlineData(SampleType.Int, 32, new byte[] { 0, 0, 0, 0x40, 0, 0, 0, 0x40 })]
    public void The_pump_writes_every_format_on_every_channel(SampleType type, int bits, byte[] expected)
    {
        var format = new MixFormat(48_000, 2, bits, type);
        var output = new byte[format.BlockAlign];
        MicPump.Write([0.5f], output, format);
        Assert.Equal(expected, output);
    }

    [Fact]
    public async Task Two_phones_on_a_two_seat_desk_are_mixed()
    {
        using var plans = new TestPlans();
        var seats = new StudioSeats();
        var now = DateTimeOffset.UtcNow;
        // A verified duo plan posted for phone-a, followed by both phones being present, sets the
        // seats that Seats reports to the feed.
        new PlanDesk(new PlanChecker(plans.Root), seats.SetPlan, () => now, _ => { })
            .Post("phone-a", plans.Jws("app.lanmeria.duo.monthly", now.AddDays(30)));
        seats.Update(["phone-a", "phone-b"], false, false, [], new HashSet<string>(), now);

        await using var host = await TestHost.StartAsync();
        using var feed = new MicFeed(host.Runtime.Audio, new MicDevice()) { Seats = () => seats.Current };
        for (uint seq = 1; seq <= 50; seq++)
        {
            // Each phone sends 50 packets of its own tone on its own stream id.
            feed.Accept(new AudioChunk(1, seq, Tone(440, (int)seq * 480, 480), "phone-a"));
            feed.Accept(new AudioChunk(2, seq, Tone(660, (int)seq * 480, 480), "phone-b"));
        }
        Assert.True(feed.Mixing);

        var format = new MixFormat(48_000, 1, 32, SampleType.Float);
        // 4800 mono float frames, which is 100 ms at 48 kHz.
        var output = new byte[4800 * format.BlockAlign];
        Assert.True(feed.Render(output, 4800, format) > 0);
        // At least one sample above 0.05 shows that audio reached the rendered mix.
        Assert.Contains(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(output).ToArray(), sample => Math.Abs(sample) > 0.05);
        Assert.Equal(["phone-a", "phone-b"], feed.View.Devices.Select(device => device.Id).Order());
    }
}
