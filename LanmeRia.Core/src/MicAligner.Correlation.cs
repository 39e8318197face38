namespace LanmeRia.Core;

public sealed partial class MicAligner {
    /// <summary>The differences between neighbouring values: where the level <i>changes</i>.</summary>
    /// <remarks>
    /// The level is the same picture at every device hearing the same room, once the offset between
    /// their recordings is taken out, so a correlation of it is the delay between what each has of it
    /// and nothing else: a sustained sound has no more information in it and would still win over its
    /// own attack, because it covers every second instead of one block in the two thousand. A
    /// transient is the same arrival seen twice, an instant and a relative of the same path apart.
    /// A difference rather than a peak search, so there is one value per gap and every lag asks it the
    /// same question.
    /// </remarks>
    internal static double[] Onsets(ReadOnlySpan<double> envelope) {
        // A single level has no change, and an empty one has none to give.
        if (envelope.Length <= 1) {
            return [];
        }
        double[] onsets = new double[envelope.Length - 1];
        for (int i = 1; i < envelope.Length; i++) {
            onsets[i - 1] = envelope[i] - envelope[i - 1];
        }
        return onsets;
    }

    /// <summary>
    /// The normalised correlation of <paramref name="x"/> with <paramref name="y"/> for every lag from
    /// <c>-maxLag</c> to <c>+maxLag</c>: <c>x[i]</c> against <c>y[i + lag]</c>, which is what it reads
    /// as when one recording is the other delayed by <c>lag</c>. A lag with nothing to correlate, or a
    /// flat stretch with no variance to divide by, is zero rather than infinite or undefined.
    /// </summary>
    /// <remarks>Sums and sums of squares are taken once up front, so every lag after is read off the
    /// two arrays and the prefix sums rather than rescanned: what these cost each time decides whether
    /// the alignment can be asked for as often as the placement is.</remarks>
    internal static double[] Correlations(double[] x, double[] y, int maxLag) {
        ArgumentNullException.ThrowIfNull(x);
        ArgumentNullException.ThrowIfNull(y);
        int n = Math.Min(x.Length, y.Length);
        if (n <= 0) {
            return [];
        }
        var sumX = new double[n + 1];
        var sumXx = new double[n + 1];
        var sumY = new double[n + 1];
        var sumYy = new double[n + 1];
        for (int i = 0; i < n; i++) {
            sumX[i + 1] = sumX[i] + x[i];
            sumXx[i + 1] = sumXx[i] + x[i] * x[i];
            sumY[i + 1] = sumY[i] + y[i];
            sumYy[i + 1] = sumYy[i] + y[i] * y[i];
        }
        var result = new double[2 * maxLag + 1];
        for (int lag = -maxLag; lag <= maxLag; lag++) {
            // The range keeps both x[index] and y[index + lag] inside 0..n; at lag 3 with n 10 it
            // is 0..7.
            int first = Math.Max(0, -lag);
            int last = Math.Min(n, n - lag);
            int count = last - first;
            // A lag with one pair or none stays 0 in the result.
            if (count <= 1) {
                continue;
            }
            double total = 0;
            for (int index = first; index < last; index++) {
                total += x[index] * y[index + lag];
            }
            double all = count;
            double rangeX = sumX[last] - sumX[first];
            double squaresX = sumXx[last] - sumXx[first];
            // y is read shifted by lag, so its prefix sums are taken at first + lag and last +
            // lag.
            double rangeY = sumY[last + lag] - sumY[first + lag];
            double squaresY = sumYy[last + lag] - sumYy[first + lag];
            double cross = total - rangeX * rangeY / all;
            double varianceX = squaresX - rangeX * rangeX / all;
            double varianceY = squaresY - rangeY * rangeY / all;
            // A flat stretch on either side leaves the result 0 instead of dividing by a near-zero
            // variance.
            if (varianceX > 1e-12 && varianceY > 1e-12) {
                result[lag + maxLag] = cross / Math.Sqrt(varianceX * varianceY);
            }
        }
        return result;
    }
}
