/*
 * Drives the host through CablePhone over the usbmux route. ProvenAsync runs the opening
 * handshake: the host's Hello must carry its signing key, and its Proof must sign the phone's
 * random nonce. Each test goes on from that proven link. One test sends a frame, mic audio and a
 * request, then checks the host's counters and cable status. The other checks which handshake
 * turns close the link and which keep it.
 */
using LanmeRia.Wire;

namespace LanmeRia.Tests;

public class CableTests
{
    /// <summary>Hello, the phone's Challenge and the host's Proof, checked as the phone checks it.</summary>
    private static async Task<(TestHost Host, CablePhone Phone)> ProvenAsync()
    {
        var phone = new CablePhone();
        var host = await TestHost.StartAsync(phone.Mux);
        var hello = await phone.AcceptAsync();
        Assert.Equal(host.Runtime.Identity.Signer.PublicKeyHex, hello.Key);
        var nonce = new byte[UsbProof.NonceBytes];
        Random.Shared.NextBytes(nonce);
        await phone.SendAsync(new UsbMessage.Challenge(nonce));
        var proof = Assert.IsType<UsbMessage.Proof>(await phone.ReadAsync());
        // The signature is checked with the same nonce the phone sent and the hello it received.
        Assert.True(UsbProof.IsValid(proof.Signature, nonce, hello));
        return (host, phone);
    }

    [Fact]
    public async Task A_phone_on_the_cable_sends_frames_mic_and_requests()
    {
        var (host, phone) = await ProvenAsync();
        await using var _ = host;
        await using var __ = phone;
        // The phone's own Hello names the device. The frame counter below is keyed by its id, and
        // the cable status shows its name.
        await phone.SendAsync(new UsbMessage.Hello("Cable Phone", "phone-c", "", "ios"));

        await phone.SendAsync(new UsbMessage.Frame(1, "front", "nominal", "low", new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }));
        Assert.Equal(new UsbMessage.FrameAck(1, 200), await phone.ReadAsync());
        Assert.Equal(1, host.Runtime.Frames.Snapshot().Devices["phone-c"].Frames);

        // A mic payload of eight header bytes and 960 zero bytes. The host counts it as one audio
        // packet.
        byte[] mic = [0, 0, 0, 1, 0, 0, 0, 1, .. new byte[960]];
        await phone.SendAsync(new UsbMessage.Mic(mic));
        await phone.SendAsync(new UsbMessage.Request(9, "GET", "/ping"));
        var reply = Assert.IsType<UsbMessage.Reply>(await phone.ReadAsync());
        // The reply carries the request's id, 9, which pairs it with the request.
        Assert.Equal((9u, (ushort)200), (reply.Id, reply.Status));
        Assert.Equal("""{"ok":true,"app":"lanmeria"}""", System.Text.Encoding.UTF8.GetString(reply.Body));
        Assert.Equal(1, host.Runtime.Audio.Snapshot().Packets);
        Assert.Equal((true, "Cable Phone"), (host.Runtime.Cable.Status.Connected, host.Runtime.Cable.Status.PhoneName));
    }

    [Theory]
    [InlineData("declined")]
    [InlineData("asking the owner")]
    [InlineData("no hello")]
    [InlineData("a second challenge")]
    public async Task The_handshake_rules_end_or_hold_the_link(string turn)
    {
        var (host, phone) = await ProvenAsync();
        await using var _ = host;
        await using var __ = phone;
        // Declined and a repeated challenge make the host close the link, so ReadAsync returns
        // null. With no hello, HoldAsync sees the link end before HelloWithin plus one second has
        // passed.
        switch (turn)
        {
            case "declined":
                await phone.SendAsync(new UsbMessage.Declined());
                Assert.Null(await phone.ReadAsync());
                break;
            case "asking the owner":
                await phone.SendAsync(new UsbMessage.AskingOwner());
                // Held past the hello's deadline while the owner decides.
                Assert.True(await phone.HoldAsync(UsbTiming.HelloWithin + TimeSpan.FromSeconds(1)));
                Assert.True(host.Runtime.Cable.Status.AskingOwner);
                break;
            case "no hello":
                Assert.False(await phone.HoldAsync(UsbTiming.HelloWithin + TimeSpan.FromSeconds(1)));
                break;
            default:
                await phone.SendAsync(new UsbMessage.Challenge(new byte[UsbProof.NonceBytes]));
                Assert.Null(await phone.ReadAsync());
                break;
        }
        // No turn ever sends the phone's own Hello, so the cable never reports connected.
        Assert.False(host.Runtime.Cable.Status.Connected);
    }
}
