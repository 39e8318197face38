using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

namespace LanmeRia.Core;

/// <summary>
/// The transport's guardrails: how much of the cable a sender may occupy and for how long, how much
/// the receiver will admit, and how long an idle sender keeps its seat.
/// </summary>
public sealed record ReceiverLimits
{
    /// <summary>The head budget of a request.</summary>
    public const int DefaultMaxHeadBytes = 16 * 1024;

    /// <summary>
    /// With the standard limits a body may be up to 8 MiB, i.e. 8 388 608 bytes.
    /// </summary>
    public int MaxBodyBytes { get; init; } = 8 * 1024 * 1024;
    public int MaxHeadBytes { get; init; } = DefaultMaxHeadBytes;
    public TimeSpan Idle { get; init; } = TimeSpan.FromSeconds(3);
    /// <summary>How long an idle sender keeps its place.</summary>
    public TimeSpan SenderIdle { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>How long the last sender keeps its place on a cable it may hold to itself.</summary>
    public TimeSpan CableIdle { get; init; } = TimeSpan.FromSeconds(1);
    public static ReceiverLimits Standard { get; } = new();
}

/// <summary>What the receiver has done, as it has happened.</summary>
public sealed record ReceiverCounters
{
    public int Frames { get; init; }
    public int LatestBytes { get; init; }
    public int RejectedOversize { get; init; }
    public int RejectedLocked { get; init; }
    public int RejectedMalformed { get; init; }
    public int TruncatedBodies { get; init; }
    public int IdleDrops { get; init; }
    public int ListenerStarts { get; init; }
    public int RejectedUnpaired { get; init; }
    /// <summary>
    /// Null until the first frame is counted.
    /// </summary>
    public long? LastReceiptTicks { get; init; }
    public string Holder { get; init; }
    public string LastMount { get; init; }
    /// <summary>The echo of the last status the phone sent, under one name per subsystem.</summary>
    public string Thermal { get; init; }
    public string Pressure { get; init; }
    public IReadOnlyDictionary<string, DeviceCounters> Devices { get; init; } = ImmutableDictionary<string, DeviceCounters>.Empty;
}

public sealed record DeviceCounters
{
    public int Frames { get; init; }
    public int Refused { get; init; }
    public int LatestBytes { get; init; }
    public long? LastReceiptTicks { get; init; }
}

/// <summary>
/// Who may send — one phone at a time. Claiming is first come, first served while the holder is
/// talking; a silent holder times out by itself, there is no release message and no race to send
/// one.
/// </summary>
public sealed class SenderLock
{
    private readonly Lock gate = new();
    private readonly TimeSpan idle;
    private TimeSpan holderIdle;
    private string currentHolder;
    private TimeSpan lastActivity;

    public SenderLock(TimeSpan idle)
    {
        this.idle = idle;
        this.holderIdle = idle;
    }

    /// <summary>
    /// Strips the zone identifier and the ::ffff: prefix of a v4-mapped v6 address, so that the same
    /// phone does not appear as two different ones.
    /// </summary>
    public static string Normalize(string ip)
    {
        // Everything from the first '%' on is dropped, so "fe80::1%3" becomes "fe80::1".
        var zone = ip.IndexOf('%', StringComparison.Ordinal);
        var address = zone < 0 ? ip : ip[..zone];
        const string mapped = "::ffff:";
        return address.StartsWith(mapped, StringComparison.OrdinalIgnoreCase) ? address[mapped.Length..] : address;
    }

    public bool Admit(string ip, TimeSpan now)
    {
        lock (gate)
        {
            var held = HolderLocked(now);
            if (held != null)
            {
                // An unexpired holder admits only itself and refuses every other address, without
                // refreshing its activity; only Touch refreshes it.
                return held == ip;
            }
            currentHolder = ip;
            lastActivity = now;
            // A fresh claim through Admit returns to the ordinary idle, undoing any shorter cable
            // idle left by a previous Seize.
            holderIdle = idle;
            return true;
        }
    }

    /// <summary>A recognized sender may claim the cable directly, displacing any other holder.</summary>
    public void Seize(string ip, TimeSpan now, TimeSpan cableIdle)
    {
        lock (gate)
        {
            currentHolder = ip;
            lastActivity = now;
            // The seized hold lapses after cableIdle rather than the ordinary idle, e.g. 1 s
            // instead of 5 s with the standard limits.
            holderIdle = cableIdle;
        }
    }

    public void Touch(string ip, TimeSpan now)
    {
        lock (gate)
        {
            if (HolderLocked(now) == ip)
            {
                lastActivity = now;
            }
        }
    }

    public string Holder(TimeSpan now)
    {
        lock (gate)
        {
            return HolderLocked(now);
        }
    }

    private string HolderLocked(TimeSpan now)
    {
        // The holder lapses by comparison alone, so a silent holder needs no release call; at
        // exactly holderIdle since its last activity the cable is already free.
        return now - lastActivity < holderIdle ? currentHolder : null;
    }
}

/// <summary>
/// The senders whose traffic is being received, up to the configured count. A joiner takes a free
/// seat; when the cable is full, a subscribed sender may take the quietest seat that is not a
/// subscriber's.
/// </summary>
public sealed class SenderSeats
{
    /// <summary>The empty set used when no subscribers or guests are given.</summary>
    private static readonly IReadOnlySet<string> Nobody = FrozenSet<string>.Empty;

    private readonly Lock gate = new();
    private TimeSpan idle;
    private readonly List<Seat> seats = [];

    public SenderSeats(TimeSpan idle) => this.idle = idle;

    public bool Admit(string device, int capacity, TimeSpan now,
        IReadOnlySet<string> subscribers = null, IReadOnlySet<string> guests = null)
    {
        subscribers ??= Nobody;
        guests ??= Nobody;
        lock (gate)
        {
            // Expired seats are dropped first, so a lapsed sender neither counts toward capacity
            // nor is found as already seated.
            Release(now);
            var index = IndexOf(device);
            if (index >= 0)
            {
                // A seated sender that comes back through Admit returns to the ordinary idle but
                // keeps its old activity time; only Touch moves that forward.
                seats[index].Idle = idle;
                return true;
            }
            if (seats.Count >= capacity)
            {
                // At capacity, only a subscribed sender gets in, in the place of a seat that is not a subscriber's.
                if (!subscribers.Contains(device) || SeatToFree(subscribers, guests) is not { } displace)
                {
                    return false;
                }
                seats.RemoveAt(displace);
            }
            seats.Add(new(device, now, idle));
            return true;
        }
    }

    /// <summary>
    /// Seats a sender with the cable's idle. When the cable is full, a seat that is not a
    /// subscriber's is freed first; failing that, a subscribed sender, or any sender when nobody
    /// subscribes, takes the quietest seat.
    /// </summary>
    public bool Seize(string device, int capacity, TimeSpan now, TimeSpan cableIdle,
        IReadOnlySet<string> subscribers = null, IReadOnlySet<string> guests = null)
    {
        subscribers ??= Nobody;
        guests ??= Nobody;
        lock (gate)
        {
            Release(now);
            var index = IndexOf(device);
            if (index >= 0)
            {
                seats[index].LastActivity = now;
                seats[index].Idle = cableIdle;
                return true;
            }
            // Capacity is taken as at least one, so a zero or negative capacity still lets a
            // seizing sender in; the loop frees one seat per pass until there is room.
            while (seats.Count >= Math.Max(capacity, 1))
            {
                if (SeatToFree(subscribers, guests) is { } free)
                {
                    seats.RemoveAt(free);
                }
                else if ((subscribers.Count == 0 || subscribers.Contains(device)) && QuietestSeat(_ => false) is { } quietest)
                {
                    seats.RemoveAt(quietest);
                }
                else
                {
                    return false;
                }
            }
            seats.Add(new(device, now, cableIdle));
            return true;
        }
    }

    public void Touch(string device, TimeSpan now)
    {
        lock (gate)
        {
            var index = IndexOf(device);
            // An expired seat is not revived by Touch; it stays lapsed until Release removes it
            // and the sender must be admitted again.
            if (index < 0 || now - seats[index].LastActivity >= seats[index].Idle)
            {
                return;
            }
            seats[index].LastActivity = now;
        }
    }

    public IReadOnlyList<string> Seated(TimeSpan now)
    {
        lock (gate)
        {
            // Lapsed seats still in the list are filtered here, since only Admit and Seize prune
            // them.
            return [.. seats
                .Where(seat => now - seat.LastActivity < seat.Idle)
                .Select(seat => seat.Device)];
        }
    }

    /// <summary>Empties every seat.</summary>
    public void Reset()
    {
        lock (gate)
        {
            seats.Clear();
        }
    }

    private int IndexOf(string device) => seats.FindIndex(seat => seat.Device == device);

    /// <summary>A seat that is neither a subscriber's nor a guest's goes first, then a guest's; a subscriber's never.</summary>
    private int? SeatToFree(IReadOnlySet<string> subscribers, IReadOnlySet<string> guests)
        => QuietestSeat(device => subscribers.Contains(device) || guests.Contains(device))
            ?? QuietestSeat(subscribers.Contains);

    private int? QuietestSeat(Func<string, bool> spared)
    {
        int? quietest = null;
        for (var index = 0; index < seats.Count; index++)
        {
            if (spared(seats[index].Device))
            {
                continue;
            }
            // Ties keep the earlier index, so among equally quiet seats the one seated first is
            // freed.
            if (quietest is int known && seats[index].LastActivity >= seats[known].LastActivity)
            {
                continue;
            }
            quietest = index;
        }
        return quietest;
    }

    private void Release(TimeSpan now)
    {
        seats.RemoveAll(seat => now - seat.LastActivity >= seat.Idle);
    }

    private sealed class Seat
    {
        public Seat(string device, TimeSpan lastActivity, TimeSpan idle)
        {
            Device = device;
            LastActivity = lastActivity;
            Idle = idle;
        }
        public string Device { get; }
        public TimeSpan LastActivity { get; set; }
        public TimeSpan Idle { get; set; }
    }
}
