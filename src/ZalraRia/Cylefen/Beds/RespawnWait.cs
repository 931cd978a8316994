using System;

namespace ZalraRia.Cylefen.Beds
{
    /// <summary>
    /// The death-to-respawn wait scaled by the distance to the bed. Pure.
    /// </summary>
    public static class RespawnWait
    {
        public const float DeathSeconds = 10f;
        public const double Range = 1000d;

        public const float NearSeconds = 1f;

        /// <summary>
        /// Death-to-respawn wait in seconds: rises linearly from <see cref="NearSeconds"/> at the
        /// bed to <see cref="DeathSeconds"/> plus <paramref name="nativeLoadDuration"/> at
        /// <see cref="Range"/> and beyond. Invalid input yields the full wait.
        /// </summary>
        public static float Seconds(double metres, float nativeLoadDuration)
        {
            // Example: with a load of 5, far is 15 s. At 500 m the wait is 1 + 14 × 0.5 = 8 s.
            var far = (double)DeathSeconds + nativeLoadDuration;
            if (!Valid(metres, nativeLoadDuration))
            {
                return (float)far;
            }
            // The ratio is capped at 1, so beyond Range the wait stays at far. Valid has already
            // ruled out negative distances.
            var distant = Math.Min(metres / Range, 1.0);
            return (float)(NearSeconds + (far - NearSeconds) * distant);
        }

        /// <summary>
        /// The remaining respawn delay: the 10s budget scaled by the same factor as the wait,
        /// less the time already elapsed since death, never below zero.
        /// </summary>
        public static float DeathDelay(double metres, float nativeLoadDuration, double elapsedSinceDeath)
        {
            // A negative or non-finite elapsed time counts as zero.
            var elapsed = Finite(elapsedSinceDeath) ? Math.Max(0d, elapsedSinceDeath) : 0d;
            double budget = DeathSeconds;
            if (Valid(metres, nativeLoadDuration) && Finite(elapsedSinceDeath) && elapsedSinceDeath >= 0d)
            {
                // This uses the same factor as the wait. Example: 8/15 at 500 m with load 5 gives
                // a budget of about 5.33 s. Invalid input keeps the full 10 s.
                budget *= Seconds(metres, nativeLoadDuration) / ((double)DeathSeconds + nativeLoadDuration);
            }
            return (float)Math.Max(0d, budget - elapsed);
        }

        /// <summary>
        /// The load duration scaled by the same factor as the wait; invalid input keeps it unchanged.
        /// </summary>
        public static float LoadDuration(double metres, float nativeLoadDuration)
        {
            if (!Valid(metres, nativeLoadDuration))
            {
                return nativeLoadDuration;
            }
            // The divisor is at least 10, so it is never zero. Example: load 5 at 500 m gives 5 ×
            // 8/15 ≈ 2.67 s.
            return (float)((double)nativeLoadDuration * Seconds(metres, nativeLoadDuration) / ((double)DeathSeconds + nativeLoadDuration));
        }

        private static bool Valid(double metres, float duration) =>
            Finite(metres) && metres >= 0d && !float.IsNaN(duration) && !float.IsInfinity(duration) && duration >= 0f;

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
