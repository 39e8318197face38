using System.Diagnostics;

namespace LanmeRia.Host;

/// <summary>
///     Stops more than one LanmeRia writing the camera's frame section at once.
/// </summary>
/// <remarks>
///     <para>
///         The writer that holds the host's mutex is the writer. A background thread takes the mutex and holds
///         it for the guard's whole life, since a mutex is released by the thread that took it.
///     </para>
///     <para>
///         Besides the mutex, each look compares the section's sequence with the last one this writer made and
///         watches the section's count of foreign writes: when either shows another process wrote, this writer
///         stands down for <see cref="ForeignQuiet" /> after the last such sign.
///     </para>
/// </remarks>
public sealed class CameraSectionGuard : IDisposable
{
    /// <summary>The name of the mutex that the writing LanmeRia holds.</summary>
    public const string MutexName = @"Global\LanmeRiaCameraWriter";
    private readonly FrameShareWriter writer;
    private readonly string mutexName;
    private readonly Func<TimeSpan> clock;
    private readonly Action<string>? log;
    private readonly Lock gate = new();
    private readonly ManualResetEventSlim stop = new(false);

    private Thread? holder;
    private volatile bool held;
    private volatile bool foreignSeen;
    private bool disposed;

    // Touched only under the gate, by MayWrite.
    private bool seenBefore;
    private ulong lastSeen;
    private int lastForeignWrites;
    private TimeSpan? foreignAt;

    /// <summary>How long after the last sign of a foreign write this writer keeps standing down.</summary>
    public static readonly TimeSpan ForeignQuiet = TimeSpan.FromSeconds(2);

    /// <summary>How long a failure to take the mutex waits before trying again.</summary>
    private static readonly TimeSpan Retry = TimeSpan.FromSeconds(1);

    public CameraSectionGuard(FrameShareWriter writer, Action<string>? log = null)
        : this(writer, MutexName, () => Stopwatch.GetElapsedTime(0), log)
    {
    }

    internal CameraSectionGuard(FrameShareWriter writer, string mutexName, Func<TimeSpan> clock, Action<string>? log)
    {
        this.writer = writer;
        this.mutexName = mutexName;
        this.clock = clock;
        this.log = log;
    }

    /// <summary>Whether another process has been seen writing the camera's section within <see cref="ForeignQuiet" />.</summary>
    public bool ForeignWriterSeen => foreignSeen;

    /// <summary>
    ///     Whether this writer may write this turn's frame: the guard is not disposed, the section is open, this
    ///     host holds the mutex, this is not the first look, and no foreign write has been seen within
    ///     <see cref="ForeignQuiet" />. The first call starts the thread that takes the mutex.
    /// </summary>
    public bool MayWrite()
    {
        lock (gate)
        {
            if (disposed || !writer.IsOpen)
            {
                return false;
            }

            if (holder is null)
            {
                holder = new Thread(Hold) { IsBackground = true, Name = "LanmeRia Camera writer lock" };
                holder.Start();
            }

            var ours = writer.Seq;
            var lastWritten = writer.LastWrittenSeq;
            var foreign = writer.ForeignWrites;
            var now = clock();

            // The section's sequence moved ahead of this writer's last write, or its foreign-write count changed.
            if (seenBefore
                && ((ours != lastSeen && ours > lastWritten) || foreign != lastForeignWrites))
            {
                foreignAt = now;
            }

            var firstLook = !seenBefore;
            seenBefore = true;
            lastSeen = ours;
            lastForeignWrites = foreign;
            // Hands the sequence just judged back to the writer, so the writer's own next write
            // can be told apart from a foreign one.
            writer.Judged(ours);
            // Every further sign of a foreign write resets foreignAt, so standing down lasts
            // ForeignQuiet after the last sign, not after the first.
            var foreignWriter = foreignAt is { } at && now - at < ForeignQuiet;
            if (foreignWriter != foreignSeen)
            {
                foreignSeen = foreignWriter;
                log?.Invoke(foreignWriter
                    ? "camera: another LanmeRia is writing LanmeRia Camera; this one waits"
                    : "camera: LanmeRia Camera is this host's again");
            }

            // The first look always refuses, because foreign writes can only be detected once
            // there is a baseline.
            return held && !firstLook && !foreignWriter;
        }
    }

    /// <summary>
    ///     Holds the mutex for the guard's whole life; the only thread that touches it, because a mutex is
    ///     released by the thread that took it.
    /// </summary>
    private void Hold()
    {
        Mutex? mine = null;
        var taken = false;
        var reported = false;
        try
        {
            do
            {
                // One non-blocking try at a time, so stopping is never held up by a wait on the mutex.
                taken = TryTake(ref mine);
                // Once taken, the mutex is kept until Dispose and never tried again.
                if (taken)
                {
                    break;
                }

                if (!reported)
                {
                    // Once, not on every retry.
                    log?.Invoke($"camera: another LanmeRia holds the camera writer ({mutexName}); this one waits");
                }

                reported = true;
            } while (!stop.Wait(Retry));

            if (!taken)
            {
                return;
            }

            held = true;
            // Blocks here while holding the mutex, so ReleaseMutex runs on the thread that took
            // it.
            stop.Wait();
        }
        finally
        {
            held = false;
            if (taken)
            {
                mine!.ReleaseMutex();
            }

            mine?.Dispose();
        }
    }

    /// <summary>One attempt to take the mutex; true when this host now holds it, abandoned or not.</summary>
    private bool TryTake(ref Mutex? mutex)
    {
        try
        {
            mutex ??= new Mutex(false, mutexName);
            // A zero timeout means one try that returns immediately; the Mutex is created once and
            // reused on every retry.
            return mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // A LanmeRia that died holding it: this host has it now.
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException or IOException)
        {
            // Another session's, or otherwise refused: try again later.
            return false;
        }
    }

    public void Dispose()
    {
        Thread? toJoin;
        lock (gate)
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            toJoin = holder;
        }

        stop.Set();
        // The holder is joined before stop is disposed, because Hold is waiting on stop.
        toJoin?.Join();
        stop.Dispose();
    }
}
