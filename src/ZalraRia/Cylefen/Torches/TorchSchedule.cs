namespace ZalraRia.Cylefen.Torches
{
    /// <summary>
    ///     The result of one schedule step. Write is false on the steps that change nothing.
    /// </summary>
    public readonly struct TorchChange
    {
        public readonly bool Write;
        public readonly int Phase;
        public readonly bool? On;

        internal TorchChange(int phase, bool? on)
        {
            Write = true;
            Phase = phase;
            On = on;
        }
    }

    /// <summary>
    ///     Lights a torch at nightfall and puts it back out at dawn.
    /// </summary>
    public static class TorchSchedule
    {
        public const int Day   = 1;
        public const int Night = 2;

        public const float MaxMargin = 4f;

        /// <summary>
        ///     One step of the schedule for a torch that was last set to <paramref name="applied"/>.
        /// </summary>
        public static TorchChange Step(bool enabled, bool listed, bool kept, int applied, bool? night)
        {
            // Released from the schedule: a torch it doused comes back on, one it lit is left as it is.
            if (!enabled || !listed || kept)
                return applied != 0 ? new TorchChange(0, applied == Day ? true : (bool?)null) : default;

            // An unknown time of day changes nothing.
            if (night == null) return default;
            // Writes only on a change of phase, so repeated steps in the same phase leave the
            // torch to the player.
            var target = night == true ? Night : Day;
            return target != applied ? new TorchChange(target, night) : default;
        }

        /// <summary>
        ///     Whether a day fraction lies in the night: at or before lights-out, or at or after
        ///     lights-on. Null when any input is not finite, so a torch keeps what it has.
        /// </summary>
        public static bool? IsNight(float fraction, float lightsOut, float lightsOn)
        {
            if (!Finite(fraction) || !Finite(lightsOut) || !Finite(lightsOn)) return null;
            // Lights-out is morning's fraction and lights-on evening's, so night spans the wrap at
            // midnight. Example: out 0.25, on 0.75: 0.1 and 0.8 are night, 0.5 is day.
            return fraction <= lightsOut || fraction >= lightsOn;
        }

        // Whether two day fractions lie within ten degrees of each other on the day's circle.
        public static bool Settled(float fraction, float target)
        {
            if (!Finite(fraction) || !Finite(target)) return false;
            // Shifting by half a turn and wrapping to 0..360 gives the shortest angle across
            // midnight. Example: 0.99 against 0.01 is 7.2 degrees apart, so settled.
            var apart = (fraction - target) * 360.0 + 180.0;
            apart %= 360.0;
            if (apart < 0) apart += 360.0;
            return System.Math.Abs(apart - 180.0) < 10.0;
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
