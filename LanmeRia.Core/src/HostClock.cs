using System;
using System.Diagnostics;

namespace LanmeRia.Core
{
    /// <summary>The host's monotonic clock — elapsed time on the high-resolution timestamp clock.</summary>
    internal static class HostClock
    {
        /// <summary>
        /// The timestamp taken from 0 gives the whole monotonic count as a TimeSpan.
        /// </summary>
        public static TimeSpan Now => Stopwatch.GetElapsedTime(0);
    }
}
