namespace LanmeRia.Core;
/// <summary>Which source the interpreter is draining, and when a sleeping one wakes: a failed
/// source waits either the given delay or the default retry delay before it is picked again.</summary>
sealed class AttachPlan
{
    TimeSpan retryDelay;
    readonly List<int> attached;
    readonly Dictionary<int, TimeSpan> notBefore;
    int? active;
    public AttachPlan(TimeSpan retryDelay)
    {
        this.retryDelay = retryDelay;
        attached = new();
        notBefore = new();
    }
    public void Attach(int id)
    {
        if (!attached.Contains(id)) attached.Add(id);
    }
    public void Detach(int id)
    {
        attached.Remove(id);
        notBefore.Remove(id);
        if (active == id) active = null;
    }
    public int? Next(TimeSpan now)
    {
        // One source drains at a time; no other is handed out while one is active.
        if (active != null) return null;
        // Attach order decides: the earliest-attached source whose wake time has passed wins.
        foreach (var id in attached.ToArray())
            if (!notBefore.TryGetValue(id, out var t) || t <= now)
            {
                active = id;
                notBefore.Remove(id);
                return id;
            }

        return null;
    }
    public void Failed(int id, TimeSpan now, TimeSpan? wait = null)
    {
        if (active == id) active = null;
        // Detached ids get no wake time. Failing at 10s with a 5s default wakes the source at 15s.
        if (attached.Contains(id)) notBefore[id] = now + (wait ?? retryDelay);
    }
    public bool IsActive(int id) => active == id;
    /// <summary>Earliest sleeping retry, or null while a source is active.</summary>
    public TimeSpan? RetryAt
    {
        get
        {
            if (active != null) return null;
            TimeSpan? soonest = null;
            foreach (var t in notBefore.Values)
                if (soonest == null || t < soonest) soonest = t;
            return soonest;
        }
    }
}
