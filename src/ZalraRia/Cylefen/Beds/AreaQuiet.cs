/*
 * Callers pass Observe a time and three numbers describing an area's objects. Each due sample is
 * compared with the stored one, and quietSince holds the last time they differed. Due lets callers
 * skip building those numbers between samples. Reset clears all state, so the next sample becomes
 * a new baseline that cannot yet count as unchanged.
 */
namespace ZalraRia.Cylefen.Beds
{
    /// <summary>
    /// Tracks whether an area's objects have stayed unchanged long enough to count as settled.
    /// Samples at most every <see cref="CheckSeconds"/>; settles after <see cref="QuietSeconds"/>
    /// without change. A clock running backwards or invalid input starts over.
    /// </summary>
    public sealed class AreaQuiet
    {
        public const double CheckSeconds = 0.1;
        public const double QuietSeconds = 0.5;

        private bool sampled;
        private int count;
        private long ids;
        private long revisions;
        private double lastSample;
        private double quietSince;

        public bool Settled { get; private set; }

        /// <summary>
        /// Also true for a non-finite or backward time, so Observe takes a fresh sample then.
        /// </summary>
        public bool Due(double now) =>
            !Finite(now) || !sampled || now < lastSample || now - lastSample >= CheckSeconds;

        public bool Observe(double now, int objectCount, long objectIds, long objectRevisions)
        {
            if (!Finite(now) || objectCount < 0)
            {
                Reset();
                return false;
            }
            if (sampled && now < lastSample)
            {
                Reset();
            }
            // Between samples, the cached Settled is returned and the new values are ignored.
            if (!Due(now))
            {
                return Settled;
            }
            var unchanged = sampled && objectCount == count && objectIds == ids && objectRevisions == revisions;
            sampled = true;
            lastSample = now;
            count = objectCount;
            ids = objectIds;
            revisions = objectRevisions;
            if (!unchanged)
            {
                quietSince = now;
            }
            // Example: equal samples at 0, 0.25 and 0.5 keep quietSince at 0, so Settled becomes
            // true at 0.5; a change at 0.25 delays it to 0.75.
            Settled = unchanged && now - quietSince >= QuietSeconds;
            return Settled;
        }

        public void Reset()
        {
            sampled = false;
            Settled = false;
            count = 0;
            ids = revisions = 0L;
            lastSample = quietSince = 0d;
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
