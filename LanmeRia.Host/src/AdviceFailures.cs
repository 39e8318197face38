namespace LanmeRia.Host;

/// <summary>
/// Logs a broken probe once, and once more when it works again, so a failure
/// read again on every check does not flood the log.
/// </summary>
public sealed class AdviceFailures
{
    readonly Action<string> log;
    readonly string what;
    readonly object gate = new();
    string? last;

    public AdviceFailures(Action<string> log, string what = "this PC's settings")
    {
        this.log = log;
        this.what = what;
    }

    public void Failed(Exception e)
    {
        string summary = e.GetType().Name + ": " + e.Message;
        lock (gate)
        {
            // The check and the store are one step under the lock, so two threads cannot both log
            // the same failure.
            if (summary == last) return;
            last = summary;
        }
        // The full report: only the exception itself tells whether the probe or
        // the tile is at fault.
        log($"advice: cannot read {what}, saying nothing: {e}");
    }

    public void Worked()
    {
        lock (gate)
        {
            // Only a logged failure earns a recovery line, so a probe that never failed logs
            // nothing.
            if (last is null) return;
            last = null;
        }
        log($"advice: reading {what} works again");
    }
}
