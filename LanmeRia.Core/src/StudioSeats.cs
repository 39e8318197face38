namespace LanmeRia.Core;

using LanmeRia.Wire;

/// <summary>
/// Tracks each phone's verified plan and the signed body that carried it, which phones are talking,
/// who is subscribed to the session and who is seated as a guest. The seat count, the subscribers and
/// the guest pass are all figured from the same <c>StudioGate</c>.
/// </summary>
/// <remarks>
/// One lock, not several: three readers and a writer racing over the same fields is the bug to
/// prevent. Updates are a few per second and each is a set copy, so holding it is cheap.
/// </remarks>
public sealed class StudioSeats
{
    private readonly Lock gate = new();
    private readonly Dictionary<string, VerifiedPlan> plans = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> signed = new(StringComparer.Ordinal);   // exact body that carried that plan
    private readonly Dictionary<string, DateTimeOffset> guestReadyAt = new(StringComparer.Ordinal);   // last "guest ready" answer, by phone
    private readonly StudioGate studioGate = new();   // only the bookkeeping: seat count and who is subscribed
    private readonly GuestSeats guestSeats = new();   // who is waiting, who is not deliverable, who is seated
    private IReadOnlySet<string> talking = Nobody;
    private readonly HashSet<string> sessionSubscribers = new(StringComparer.Ordinal);
    private int seats = 1;
    private IReadOnlySet<string> guests = Nobody;
    private IReadOnlySet<string> subscribers = Nobody;
    private static readonly IReadOnlySet<string> Nobody = new HashSet<string>(StringComparer.Ordinal);

    public void SetPlan(string phoneId, VerifiedPlan? plan, string? jws)
    {
        lock (gate)
        {
            // A null plan also drops the signed body, so a pass is never left behind without the
            // plan it carried.
            if (plan is null) plans.Remove(phoneId); else plans[phoneId] = plan;
            // A plan without a body stays usable for the seat count but can never be handed out as
            // a guest pass.
            if (plan is null || jws is null) signed.Remove(phoneId); else signed[phoneId] = jws;
        }
    }

    /// <summary>Records when the phone last asked with <c>?guest=1</c>.</summary>
    public void MarkGuestReady(string phoneId, DateTimeOffset now)
    {
        lock (gate) guestReadyAt[phoneId] = now;
    }

    /// <summary>
    /// Phones that asked as guest-ready within <see cref="PairingDesk.TalkingWindow"/>. Entries clear
    /// themselves once stale instead of needing an explicit close to forget them.
    /// </summary>
    public IReadOnlySet<string> GuestReadyPhones(DateTimeOffset now)
    {
        lock (gate)
        {
            // Copied first because entries are removed while walking; an entry exactly one window
            // old already counts as stale.
            foreach (var (phone, at) in guestReadyAt.ToList())
                if (now - at >= PairingDesk.TalkingWindow) guestReadyAt.Remove(phone);
            return new HashSet<string>(guestReadyAt.Keys, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Refigures the seat count from the phones talking now, the subscribers and the guests, and returns
    /// the seat count. Subscribers seen while the session has more than one seat are remembered until it
    /// drops back to one.
    /// <paramref name="cameraWatched"/> says whether any subscriber still has a simulcast watching.
    /// <paramref name="micInUse"/> is the independent mic rule, passed in because it is not something
    /// this desk can observe for itself.
    /// </summary>
    public int Update(IReadOnlyList<string> talking, bool cameraWatched, bool micInUse, IReadOnlyList<string> seated, IReadOnlySet<string> ready, DateTimeOffset now)
    {
        lock (gate)
        {
            // The live set is copied once and stored, so later readers of talking see this
            // update's snapshot, not the caller's list.
            var liveNow = new HashSet<string>(talking, StringComparer.Ordinal);
            this.talking = liveNow;
            seats = studioGate.Seats(plans, liveNow, cameraWatched, micInUse, now);
            // Subscribers are only published while there is more than one seat; at one seat the
            // remembered session subscribers are cleared too.
            var fresh = new HashSet<string>(StudioGate.Running(plans, liveNow, now).Keys, StringComparer.Ordinal);
            subscribers = seats > 1 ? fresh : Nobody;
            // UnionWith keeps a subscriber who stopped running counted for the guest pass until
            // the session falls back to a single seat.
            if (seats > 1) sessionSubscribers.UnionWith(fresh); else sessionSubscribers.Clear();
            // Guests are figured after seats and subscribers, since the guest seating reads both
            // from this same update.
            guests = guestSeats.Update(seats, talking, fresh, new HashSet<string>(seated, StringComparer.Ordinal), ready);
            return seats;
        }
    }

    public int Current { get { lock (gate) return seats; } }
    public IReadOnlySet<string> CurrentSubscribers { get { lock (gate) return subscribers; } }
    /// <summary>Whoever this desk seated as guests.</summary>
    public IReadOnlySet<string> CurrentGuests { get { lock (gate) return guests; } }
    public bool HoldRestsOnMic { get { lock (gate) return studioGate.HoldRestsOnMic; } }
    /// <summary>Whether this desk has seated the phone as a guest.</summary>
    public bool IsGuest(string phoneId) { lock (gate) return guests.Contains(phoneId); }

    /// <summary>
    /// The seat count and signed pass to hand guests right now, or null while there is a single seat.
    /// Of the session's subscribers with a multi-device plan that has not run out past the renewal
    /// slack, <see cref="Beats"/> picks the one whose pass is used.
    ///
    /// Linear instead of a sort with a comparator: the first subscriber that is better replaces the
    /// current best one and no other order needs building to find it.
    /// </summary>
    public (int Seats, string Jws)? GuestPass(DateTimeOffset now)
    {
        lock (gate)
        {
            // A single seat hands out no pass at all, even if a multi-device plan is on file.
            if (seats <= 1) return null;
            (int Seats, bool Talking, DateTimeOffset Expires, string Jws)? best = null;
            foreach (var (phone, plan) in plans)
            {
                // Skips phones that are not session subscribers, single-device plans, plans
                // expired beyond the renewal slack, and plans with no signed body.
                if (!sessionSubscribers.Contains(phone) || plan.Devices <= 1
                    || plan.Expires + LanmeRia.Core.GuestPass.RenewalSlack <= now || !signed.TryGetValue(phone, out var jws)) continue;
                // Seats are capped at the current count, so a ten-device plan on a three-seat
                // session ranks as 3 and ties with any other plan of three or more.
                var key = (Math.Min(plan.Devices, seats), talking.Contains(phone), plan.Expires, jws);
                if (best is not { } current || Beats(key, current)) best = key;
            }
            return best is { } b ? (b.Seats, b.Jws) : null;
        }
    }

    /// <summary>The verified plans, ordered by phone id.</summary>
    public IReadOnlyList<PlanSummary> Plans
    {
        get
        {
            lock (gate)
                return [.. plans.OrderBy(entry => entry.Key, StringComparer.Ordinal)
                    .Select(entry => new PlanSummary(entry.Key, entry.Value.ProductId, entry.Value.Devices, entry.Value.Expires))];
        }
    }

    /// <summary>
    /// Which pass wins between two subscribers on one session: the one holding more seats, then the one
    /// talking, then the later expiry; the signed body keeps ties a decision instead of a coin flip.
    /// One reply carries one pass, so its row must hold enough seats for every subscriber on it.
    /// </summary>
    private static bool Beats((int Seats, bool Talking, DateTimeOffset Expires, string Jws) a, (int Seats, bool Talking, DateTimeOffset Expires, string Jws) b)
    {
        if (a.Seats != b.Seats) return a.Seats > b.Seats;
        if (a.Talking != b.Talking) return a.Talking;
        if (a.Expires != b.Expires) return a.Expires > b.Expires;
        // Ordinal comparison of the bodies gives the same winner whatever the dictionary order is.
        return string.CompareOrdinal(a.Jws, b.Jws) > 0;
    }
}

/// <summary>
/// Whether a request asks as guest-ready, named in the target's query as <c>…?guest=1</c>.
/// </summary>
public static class GuestReadyMark
{
    /// <summary>The exact query parameter the phone sends.</summary>
    public const string Item = "guest=1";

    /// <summary>
    /// Whether the query carries <see cref="Item"/>. As a substring, "guest=1" would also accept
    /// "ignore_guest=16", so the value must be its own parameter.
    /// </summary>
    public static bool IsGuestReady(string path)
    {
        var mark = path.IndexOf('?', StringComparison.Ordinal);
        if (mark < 0) return false;
        // Only the part after the first question mark is split; empty pairs from "&&" are dropped.
        foreach (var pair in path[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            if (string.Equals(pair, Item, StringComparison.Ordinal)) return true;
        return false;
    }
}

/// <summary>
/// The fields a reply to a seated guest carries: the guest mark, followed by the pass fields when
/// there is a pass to hand out.
/// </summary>
public sealed class StudioGuests
{
    private readonly StudioSeats seats;
    private readonly Action updateSeats;
    private readonly Func<DateTimeOffset> clock;
    private const string GuestMark = ",\"seat\":\"guest\"";

    public StudioGuests(StudioSeats seats, Action updateSeats, Func<DateTimeOffset> clock)
    {
        this.seats = seats;
        this.updateSeats = updateSeats;
        this.clock = clock;
    }

    public string FieldsFor(string phoneId)
    {
        // Phones that are not guests get an empty string, so callers can append it
        // unconditionally.
        if (!SeatedAsGuest(phoneId)) return "";
        // The mark is sent even when no pass or no reply fields are available.
        if (seats.GuestPass(clock()) is { } pass && GuestPass.ReplyFields(pass.Seats, pass.Jws) is { } fields)
            return GuestMark + fields;
        return GuestMark;
    }

    /// <summary>Whether the phone is a guest, refiguring the seats once if the session has more than one seat and it is not yet seated.</summary>
    private bool SeatedAsGuest(string phoneId)
    {
        if (seats.IsGuest(phoneId)) return true;
        // At one seat no refigure is attempted, since nobody can be seated as a guest then.
        if (seats.Current <= 1) return false;
        // Refigures at most once per call, so an unseated phone costs one update, not a loop.
        updateSeats();
        return seats.IsGuest(phoneId);
    }
}

public static class StudioTiming
{
    /// <summary>How long a camera's last frame still counts as fresh.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(2);
}

/// <summary>
/// The size hint sent to each seated device: the edge its tile is packed to.
/// </summary>
public static class StudioHints
{
    /// <summary>The header that carries a seat's largest edge.</summary>
    public const string Header = "X-LanmeRia-Max-Edge";

    /// <summary>The edges a seat can be packed to, smallest first.</summary>
    public static readonly IReadOnlyList<int> Edges = [640, 960, 1280, 1920];

    /// <summary>
    /// The edge a seat packs to: the smallest that holds the larger side of its tile. A seat with no
    /// tile gets the smallest edge, and a tile larger than every edge gets the largest one.
    /// Rounding upward keeps the frame whole.
    /// </summary>
    public static int MaxEdge(StudioRect? rect)
    {
        if (rect is not { } tileRect) return Edges[0];
        var wanted = Math.Max(tileRect.W, tileRect.H);
        // Edges must stay ascending; a 1000 by 700 tile walks past 640 and 960 and gets 1280.
        foreach (var edge in Edges)
            if (edge >= wanted) return edge;
        return Edges[^1];
    }

    /// <summary>
    /// Headers for a seated device's reply, naming the edge of the tile the device was put in.
    /// </summary>
    public static IReadOnlyList<(string, string)> ReplyHeaders(string device, IReadOnlyList<StudioTile> tiles)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        // A device with no tile falls through to a null rect and so to the smallest edge.
        var rect = tiles.FirstOrDefault(t => string.Equals(t.Device, device, StringComparison.Ordinal))?.Rect;
        // Invariant culture keeps the header digits free of locale separators.
        return [(Header, MaxEdge(rect).ToString(System.Globalization.CultureInfo.InvariantCulture))];
    }
}
