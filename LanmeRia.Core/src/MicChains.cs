namespace LanmeRia.Core;

/// <summary>The microphone side: one chain per device, mixed into a single 48 kHz stream.</summary>
/// <remarks>
/// Each chain is a jitter buffer, an optional rate trim and a delay line. Every block reads every
/// chain and hands the results to the automix; the mixed blocks are queued ahead of the output, so
/// an output call may ask for any number of samples. The holdback is read when a block is made, so
/// changing it applies from the next block.
/// </remarks>
/// <remarks>
/// While a handler listens on <see cref="BlockReady"/>, each chain's processed block is copied into
/// a pooled array and handed over after the lock is released; the arrays go back to the pool once
/// the handlers have returned.
/// </remarks>
public sealed class MicChains {
    /// <summary>Samples per block: 10 ms at 48 kHz.</summary>
    private const int Block = MicAutomix.BlockSamples;

    /// <summary>One device's processed block, raised after the pull that made it.</summary>
    public event Action<string, ReadOnlyMemory<float>>? BlockReady;

    private readonly Func<int> holdbackMs;

    /// <summary>
    /// How far into the oldest queued block the next output call starts, so a call continues where
    /// the last one stopped rather than skipping the rest of a block. Under the lock.</summary>
    private int offset;

    /// <summary>Everything the pulls take and the setters change, and nothing here waits on anything.</summary>
    private readonly Lock gate = new();
    private readonly List<Chain> chains = [];
    private readonly Dictionary<string, Chain> byDevice = new(StringComparer.Ordinal);
    private readonly MicAutomix automix = new();

    /// <summary>One block's mix inputs, reused rather than built per block.</summary>
    private readonly List<MixInput> inputs = [];
    private readonly float[] scratch = new float[Block];

    /// <summary>
    /// Mixed blocks made ahead of the output, oldest first, each with whether any chain had real
    /// samples in it. A call takes what it needs and the rest waits for the next one.
    /// </summary>
    private readonly Queue<(float[] Samples, bool Heard)> fifo = [];
    private readonly Stack<float[]> spare = [];
    /// <summary>
    /// The blocks the current pull will hand to <see cref="BlockReady"/>, and the one that handled
    /// the last. Only used, and so only filled, while a handler is subscribed; the two lists are
    /// swapped rather than emptied so the one being handled is never thrown away while it is walked.
    /// </summary>
    private List<(string Device, float[] Samples)> made = [];
    /// <summary>
    /// Null while its list is out with the handlers; the next pull then starts a fresh list.
    /// </summary>
    private List<(string Device, float[] Samples)>? spareMade = [];

    /// <summary>What the buffers' timing is judged by. <see cref="TimeProvider.System"/> in a
    /// program; a fake one in a test.</summary>
    internal TimeProvider Time { get; init; } = TimeProvider.System;

    public MicChains(Func<int> holdbackMs) {
        ArgumentNullException.ThrowIfNull(holdbackMs);
        this.holdbackMs = holdbackMs;
    }

    /// <summary>
    /// The devices with a chain, in the order they were first seen.
    /// </summary>
    public IReadOnlyList<string> Devices {
        get {
            lock (this.gate) {
                string[] ids = new string[this.chains.Count];
                for (int i = 0; i < ids.Length; i++) {
                    ids[i] = this.chains[i].Device;
                }
                return ids;
            }
        }
    }

    /// <summary>Buffers a packet for its device, creating the chain on the first.</summary>
    public void Push(AudioChunk chunk) {
        ArgumentNullException.ThrowIfNull(chunk);
        lock (this.gate) {
            // A packet for an unknown device creates its chain here, under the lock.
            this.ChainOf(chunk.Device).Buffer.Push(chunk.Session, chunk.Seq, chunk.Samples.Span);
        }
    }

    /// <summary>Forgets a device's chain and its place in the automix.</summary>
    public void Remove(string device) {
        lock (this.gate) {
            if (this.byDevice.Remove(device, out Chain? chain)) {
                this.chains.Remove(chain);
            }
            // Gone rather than muted: a packet arriving later starts a fresh chain.
            this.automix.Remove(device);
        }
    }

    /// <summary>The delay used from the next block made, so it takes effect at once even while silence is being made.</summary>
    public void SetDelay(string device, int samples) {
        lock (this.gate) {
            this.ChainOf(device).Line.DelaySamples = samples;
        }
    }

    /// <summary>The device's state in the automix: left out while <paramref name="muted"/>.</summary>
    public void SetMuted(string device, bool muted) {
        lock (this.gate) {
            // The chain is created even for a mute, so the device is known either way.
            this.ChainOf(device);
            this.automix.SetMuted(device, muted);
        }
    }

    /// <summary>Fills <paramref name="output48k"/> with the mix of every chain, making blocks as needed.</summary>
    /// <returns>How many of its samples came from blocks in which some device was heard.</returns>
    public int Pull(Span<float> output48k) {
        int heard = 0;
        List<(string Device, float[] Samples)>? observed = null;
        lock (this.gate) {
            // Read once per pull, so every block made in this pull uses the same holdback.
            int holdback = this.holdbackMs();
            // Copies are made only while a handler is subscribed, so with no listeners the pull
            // allocates nothing for them.
            bool observe = this.BlockReady is not null;
            // Makes whole blocks until the queue holds enough past offset; asking for 1000 samples
            // with none queued makes 3 blocks, 1440 samples.
            while ((this.fifo.Count * Block) - this.offset < output48k.Length) {
                this.MakeBlock(holdback, observe);
            }
            int at = 0;
            while (at < output48k.Length) {
                (float[] samples, bool blockHeard) = this.fifo.Peek();
                int n = Math.Min(Block - this.offset, output48k.Length - at);
                samples.AsSpan(this.offset, n).CopyTo(output48k[at..]);
                if (blockHeard) {
                    heard += n;
                }
                at += n;
                this.offset += n;
                if (this.offset >= Block) {
                    // A used block goes to the spare stack to be rented for the next mix or copy.
                    this.spare.Push(this.fifo.Dequeue().Samples);
                    this.offset = 0;
                }
            }
            if (this.made.Count > 0) {
                // Handed to the observers outside the lock, so a slow handler does not hold up
                // pushes or the setters.
                observed = this.made;
                // Observed becomes the list handlers walk, so a pull during a handler fills
                // another list.
                this.made = this.spareMade ?? [];
                this.spareMade = null;
            }
        }
        if (observed is null) {
            return heard;
        }
        try {
            foreach ((string device, float[] samples) in observed) {
                this.BlockReady?.Invoke(device, samples);
            }
        } finally {
            // The copies go back to the pool, and the emptied list is kept for the next pull.
            lock (this.gate) {
                // Returned to the pool even if a handler throws, since this runs in finally.
                foreach ((string _, float[] samples) in observed) {
                    this.spare.Push(samples);
                }
                observed.Clear();
                this.spareMade = observed;
            }
        }
        return heard;
    }

    /// <summary>The device's level as the automix measures it.</summary>
    public double Level(string device) {
        lock (this.gate) {
            return this.automix.Level(device);
        }
    }

    /// <summary>The device's delay in samples, 0 for a device without a chain.</summary>
    public int Delay(string device) {
        lock (this.gate) {
            return this.byDevice.TryGetValue(device, out Chain? chain) ? chain.Line.DelaySamples : 0;
        }
    }

    /// <summary>A device's jitter buffer, for a caller that pulls from the device directly.</summary>
    internal JitterBuffer? BufferOf(string device) {
        lock (this.gate) {
            return this.byDevice.TryGetValue(device, out Chain? chain) ? chain.Buffer : null;
        }
    }

    /// <summary>Reads one block from every chain and queues their automix.</summary>
    private void MakeBlock(int holdback, bool copy) {
        // Every chain is read every block, so a device with nothing buffered gives its concealment
        // rather than the mix skipping it.
        this.inputs.Clear();
        var heard = false;
        foreach (Chain chain in this.chains) {
            // Set only when it changed, so the buffer is not retargeted every block.
            if (chain.Buffer.TargetMs != holdback) {
                chain.Buffer.TargetMs = holdback;
            }
            // A block counts as heard when any chain pulled a real sample.
            heard |= chain.Read(this.scratch) > 0;
            // Processed into the chain's own array, since scratch is reused by the next chain.
            chain.Line.Process(this.scratch, chain.Samples);
            // Each chain has its own block, so every input is still there when the mix is formed.
            this.inputs.Add(new MixInput(chain.Device, chain.Samples));
            if (copy) {
                float[] samples = this.Rent();
                chain.Samples.CopyTo(samples, 0);
                this.made.Add((chain.Device, samples));
            }
        }
        float[] mixed = this.Rent();
        this.automix.Mix(this.inputs, mixed);
        this.fifo.Enqueue((mixed, heard));
    }

    /// <summary>A recycled block, or a fresh one when none is waiting.</summary>
    private float[] Rent() => this.spare.TryPop(out float[]? samples) ? samples : new float[Block];

    private Chain ChainOf(string device) {
        ArgumentNullException.ThrowIfNull(device);
        if (this.byDevice.TryGetValue(device, out Chain? existing)) {
            return existing;
        }
        // New chains take the current holdback as their target; later changes reach them in
        // MakeBlock.
        Chain chain = new(device, new JitterBuffer(this.holdbackMs()) { Time = this.Time });
        this.byDevice[device] = chain;
        this.chains.Add(chain);
        return chain;
    }

    /// <summary>
    /// One device's buffer, rate trim and delay line. Only touched under the owner's lock.
    /// </summary>
    private sealed class Chain {
        public Chain(string device, JitterBuffer buffer) {
            this.Device = device;
            this.Buffer = buffer;
            this.pullInto = new PullFloats(this.PullInto);
        }

        /// <summary>This chain's own delay.</summary>
        public DelayLine Line {
            get;
        } = new DelayLine();

        /// <summary>Where the device's processed block goes; one per chain so a second device cannot overwrite the first.</summary>
        public float[] Samples {
            get;
        } = new float[Block];

        public string Device {
            get;
        }

        public JitterBuffer Buffer {
            get;
        }

        private LinearResampler? resampler;
        private readonly PullFloats pullInto;

        private short[] pulled = new short[1024];

        /// <summary>Reads one block, through the resampler once the buffer asks for a rate trim.</summary>
        public int Read(Span<float> into) {
            double ppm = this.Buffer.TrimPpm;
            // Made once, the first time a trim is asked for, and kept for later blocks even when
            // the trim returns to 0.
            if (this.resampler is null && ppm != 0) {
                this.resampler = new LinearResampler(MicAutomix.SampleRate);
            }
            if (this.resampler is null) {
                return this.PullInto(into);
            }
            this.resampler.TrimPpm = ppm;
            return this.resampler.Resample(into, this.pullInto);
        }

        private int PullInto(Span<float> into) {
            if (this.pulled.Length < into.Length) {
                // Grown to twice what was asked, so slightly larger requests later do not grow it
                // again.
                this.pulled = new short[into.Length * 2];
            }
            Span<short> shorts = this.pulled.AsSpan(0, into.Length);
            int heard = this.Buffer.Pull(shorts);
            // Floats in -1..1 at full scale.
            for (int i = 0; i < shorts.Length; i++) {
                // Divided by 32768 so -32768 maps to exactly -1.
                into[i] = shorts[i] / 32768f;
            }
            return heard;
        }
    }
}
