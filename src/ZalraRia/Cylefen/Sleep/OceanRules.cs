using System;

namespace ZalraRia.Cylefen.Sleep
{
    /// <summary>
    ///     What The Cylefen does to the sea and to ships while sleeping players are boosting the night.
    /// </summary>
    public static class OceanRules
    {
        /// <summary>
        ///     How fast, per second, the calm factor moves toward its target.
        /// </summary>
        public const float CalmSpeed = 0.5f;

        private static bool Boosting(double extraRate)
            => extraRate > 0 && !double.IsNaN(extraRate) && !double.IsInfinity(extraRate);

        /// <summary>
        ///     Whether anything is to be withheld at all: off when every rule defers to vanilla.
        /// </summary>
        public static bool DecoupleWaves(bool enabled, double extraRate)
            => enabled && Boosting(extraRate);

        /// <summary>
        ///     The wave clock's step for this frame: 0 on a fixed (physics-step) frame or a frame
        ///     already counted, otherwise the frame's delta, never negative.
        /// </summary>
        public static float WaveClockStep(bool fixedStep, int frame, ref int lastFrame, float dt)
        {
            // Counts each rendered frame once, however often it is asked about, and fixed steps
            // never advance the wave clock.
            if (fixedStep || frame == lastFrame) return 0f;
            lastFrame = frame;
            return Math.Max(0f, dt);
        }

        /// <summary>
        ///     The calm target: 1 while not boosting, otherwise the multiplier clamped to 0..1, with
        ///     NaN read as 1.
        /// </summary>
        public static float CalmTarget(bool enabled, double extraRate, float multiplier)
        {
            // Off, or without a positive finite boost, the sea stays fully normal.
            if (!enabled || !Boosting(extraRate)) return 1f;
            return Math.Max(0f, Math.Min(1f, float.IsNaN(multiplier) ? 1f : multiplier));
        }

        public static float Approach(float current, float target, float seconds)
        {
            // Moves at most CalmSpeed per second without overshooting. Example: from 1 toward 0
            // over 0.5 s gives 0.75.
            var step = CalmSpeed * Math.Max(0f, seconds);
            return target > current ? Math.Min(target, current + step) : Math.Max(target, current - step);
        }

        /// <summary>
        ///     Whether the ship's water-force damage is skipped: only while boosting, and only when
        ///     damage is prevented or shake suppression is on.
        /// </summary>
        public static bool SkipShipWaterForce(bool preventDamage, bool suppressShake, double extraRate)
            => (preventDamage || suppressShake) && Boosting(extraRate);
    }
}
