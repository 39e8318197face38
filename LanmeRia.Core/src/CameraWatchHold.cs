namespace LanmeRia.Core;

/// <summary>Whether the phone's state may still say the user is watching one feed.</summary>
/// <remarks>
/// While the phone reports readers but no longer says it is watched, the watch
/// is held for <see cref="StaleWatchedFor"/> from the first such report, so a
/// genuine watch survives brief losses.
/// </remarks>
public sealed class CameraWatchHold
{
    /// <summary>How long a watch is held after the phone stops saying it is watched.</summary>
    public static readonly TimeSpan StaleWatchedFor = TimeSpan.FromSeconds(60);

    /// <summary>Reader counts above this are not believed.</summary>
    private const uint MostReaders = 64;
    private TimeSpan? staleSince;

    /// <param name="watched">The state the phone reported.</param>
    /// <param name="readers">Its reader count.</param>
    public bool Update(bool watched, uint readers, TimeSpan now)
    {
        if (watched)
        {
            this.staleSince = null;
            return true;
        }
        // Readers of 0 or above 64 end the hold at once.
        if (readers >= 1 && readers <= MostReaders)
        {
            // The hold starts at the first unwatched report with readers and is kept until watched
            // again or readers leave range.
            this.staleSince ??= now; // the hold starts when the phone last said watching...
            // At exactly 60 s the watch still holds; afterwards it stays false until the phone
            // says watched again.
            return now - this.staleSince.Value <= StaleWatchedFor; // ...and its own sticky window ends it
        }
        this.staleSince = null;
        return false;
    }
}
