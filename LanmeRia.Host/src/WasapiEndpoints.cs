/*
 * Finds VB-Audio's CABLE Input among the active render endpoints, lists the processes holding an
 * active capture session on CABLE Output, turns endpoint arrivals, removals and state changes into
 * Changed, and opens a shared-mode render stream on the input. Find must run first: it makes the
 * enumerator that Capturers, Captured, Open and the endpoint listing all use, and Open throws when
 * the last Find found no input. A stream is driven by waiting on Ready, asking Room for free
 * frames, filling Buffer and handing it back with Commit.
 */
using LanmeRia.Core;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using EndpointState = NAudio.CoreAudioApi.DeviceState;

namespace LanmeRia.Host;

/// <summary>
/// VB-Audio's cable through WASAPI (NAudio): CABLE Input among the active render endpoints, the processes recording
/// CABLE Output, the endpoint notifications, and a shared-mode, event-driven render stream on CABLE Input.
/// </summary>
internal sealed class WasapiEndpoints : IMicEndpoints, IMMNotificationClient
{
    /// <summary>
    /// Made, and the notifications registered, on the first Find: on the mic feed's thread, the apartment every later
    /// call comes from.
    /// </summary>
    private MMDeviceEnumerator? enumerator;
    private VbCable.Endpoint? input;

    public event Action? Changed;

    public bool Find()
    {
        if (enumerator is null)
        {
            // Made and registered only once; later calls only pick the input again, so a vanished
            // cable leaves input null.
            enumerator = new MMDeviceEnumerator();
            enumerator.RegisterEndpointNotificationCallback(this);
        }
        input = VbCable.PickInput(Endpoints(DataFlow.Render));
        return input is not null;
    }

    public string Describe() => input is { } found ? $"{found.Name} ({found.Adapter})" : VbCable.Input;

    public bool Captured() => Capturers.Count > 0;

    /// <summary>The processes with an active capture session on CABLE Output.</summary>
    public IReadOnlyList<uint> Capturers
    {
        get
        {
            // Empty when CABLE Output is not among the active capture endpoints.
            if (VbCable.PickOutput(Endpoints(DataFlow.Capture)) is not { } output) return [];
            using var device = enumerator!.GetDevice(output.Id);
            var sessions = device.AudioSessionManager.Sessions;
            List<uint> holders = [];
            for (var i = 0; i < sessions.Count; i++)
            {
                using var session = sessions[i];
                // Sessions in any other state are disposed without being counted.
                if (session.State == AudioSessionState.AudioSessionStateActive) holders.Add(session.GetProcessID);
            }
            return holders;
        }
    }

    /// <summary>
    /// The stream takes the device and disposes it along with itself.
    /// </summary>
    public IMicStream Open() =>
        new Stream(enumerator!.GetDevice((input ?? throw new InvalidOperationException($"{VbCable.Input} is not there")).Id));

    private List<VbCable.Endpoint> Endpoints(DataFlow flow)
    {
        List<VbCable.Endpoint> endpoints = [];
        foreach (var device in enumerator!.EnumerateAudioEndPoints(flow, EndpointState.Active))
        {
            using (device)
            {
                var properties = device.Properties;
                // Null when the property is absent or not a string; the description falls back to
                // FriendlyName below.
                string? Text(PropertyKey key) => properties.Contains(key) ? properties[key].Value as string : null;
                uint? formFactor = properties.Contains(PropertyKeys.PKEY_AudioEndpoint_FormFactor)
                    ? Convert.ToUInt32(properties[PropertyKeys.PKEY_AudioEndpoint_FormFactor].Value) : null;
                endpoints.Add(new VbCable.Endpoint(device.ID, Text(PropertyKeys.PKEY_Device_DeviceDesc) ?? device.FriendlyName,
                    Text(PropertyKeys.PKEY_DeviceInterface_FriendlyName), formFactor));
            }
        }
        return endpoints;
    }

    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, EndpointState newState) => Changed?.Invoke();
    void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId) => Changed?.Invoke();
    void IMMNotificationClient.OnDeviceRemoved(string deviceId) => Changed?.Invoke();
    /// <summary>
    /// Default-device and property changes raise nothing.
    /// </summary>
    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) { }
    void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }

    public void Dispose()
    {
        // Nothing was made when Find never ran.
        if (enumerator is null) return;
        enumerator.UnregisterEndpointNotificationCallback(this);
        enumerator.Dispose();
    }

    /// <summary>A shared-mode, event-driven render stream in the endpoint's mix format.</summary>
    private sealed unsafe class Stream : IMicStream
    {
        /// <summary>100 ms, in the 100-nanosecond units WASAPI counts in.</summary>
        private const long BufferDuration = 1_000_000;

        private readonly MMDevice device;
        private readonly AudioClient client;
        private readonly AudioRenderClient render;
        private readonly AutoResetEvent ready = new(false);
        private readonly int bufferFrames;

        public Stream(MMDevice device)
        {
            this.device = device;
            client = device.AudioClient;
            var mix = client.MixFormat;
            // An extensible format is reduced to its standard form to read whether the samples are
            // IEEE float; any other encoding counts as integer.
            var standard = mix is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : mix;
            Format = new MixFormat(mix.SampleRate, mix.Channels, mix.BitsPerSample,
                standard.Encoding == WaveFormatEncoding.IeeeFloat ? SampleType.Float : SampleType.Int);
            // Shared mode takes the mix format as it is, with a periodicity of 0 as shared mode
            // requires; the 100 ms is only a request.
            client.Initialize(AudioClientShareMode.Shared, AudioClientStreamFlags.EventCallback, BufferDuration, 0, mix, Guid.Empty);
            // The event handle is set after Initialize and before Start, as event-driven WASAPI
            // expects.
            client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
            bufferFrames = client.BufferSize;
            render = client.AudioRenderClient;
        }

        public MixFormat Format { get; }

        public WaitHandle Ready => ready;

        public void Start() => client.Start();

        /// <summary>
        /// Frames free to write: with a 4800-frame buffer and 1200 still queued, 3600.
        /// </summary>
        public int Room() => bufferFrames - client.CurrentPadding;

        /// <summary>
        /// The span points into WASAPI's own buffer and holds only until Commit; 480 stereo 32-bit
        /// frames give 3840 bytes.
        /// </summary>
        public Span<byte> Buffer(int frames) => new((void*)render.GetBuffer(frames), frames * Format.BlockAlign);

        public void Commit(int frames) => render.ReleaseBuffer(frames, AudioClientBufferFlags.None);

        public void Dispose()
        {
            // Stopped before the render client and the client are released.
            client.Stop();
            render.Dispose();
            client.Dispose();
            device.Dispose();
            ready.Dispose();
        }
    }
}
