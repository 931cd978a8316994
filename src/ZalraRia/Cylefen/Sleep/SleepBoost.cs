using System;

namespace ZalraRia.Cylefen.Sleep
{
    public readonly struct BoostStep
    {
        public double NewTime { get; }
        public double Applied { get; }
        public bool Advanced => Applied > 0;

        public BoostStep(double newTime, double applied)
        {
            NewTime = newTime;
            Applied = applied;
        }
    }

    /// <summary>
    ///     The sleep-boost clock math: how much extra game time a frame adds, never past morning.
    /// </summary>
    public static class SleepBoost
    {
        /// <summary>
        ///     Cap on the fade before morning, in real seconds.
        /// </summary>
        public const double MaxFadeRealSeconds = 30.0;

        /// <summary>
        ///     The boosted rate, ramping linearly from the full rate down to zero at morning over
        ///     the last span before it, the span the boosted clock covers in the fade's real
        ///     duration. A non-positive or NaN fade disables the ramp.
        /// </summary>
        public static double EffectiveExtraRate(double extraRate, double remainingToMorning, double fadeRealSeconds)
        {
            // NaN passes this check; Step filters NaN before calling.
            if (extraRate <= 0) return 0.0;
            var fade = double.IsNaN(fadeRealSeconds)
                ? 0.0
                : Math.Max(0.0, Math.Min(MaxFadeRealSeconds, fadeRealSeconds));
            if (fade <= 0) return extraRate;
            // The span is the game time the boosted clock covers during the fade. Example: fade 10
            // s at rate 2 is 30 s; 15 s before morning the rate is 1.
            var span = fade * (1.0 + extraRate);
            return remainingToMorning < span ? extraRate * (Math.Max(0.0, remainingToMorning) / span) : extraRate;
        }

        /// <summary>
        ///     Advances the time by dt real seconds at the effective extra rate, never past the
        ///     morning cap: the new time and the extra time that was added.
        /// </summary>
        public static BoostStep Step(double time, double dt, double extraRate, double morningCap,
            double fadeRealSeconds)
        {
            // A zero, negative or NaN rate or step adds nothing and keeps the time.
            if (extraRate <= 0 || double.IsNaN(extraRate) || dt <= 0 || double.IsNaN(dt))
                return new BoostStep(time, 0.0);

            // No morning cap, so there is no fade: the full rate applies.
            if (double.IsPositiveInfinity(morningCap))
            {
                var advance = dt * extraRate;
                return new BoostStep(time + advance, advance);
            }

            // Already at or past morning: nothing to add.
            if (time >= morningCap) return new BoostStep(time, 0.0);

            var remaining = morningCap - time;
            var rate = EffectiveExtraRate(extraRate, remaining, fadeRealSeconds);
            // Never past morning: the step is cut to what remains.
            var applied = Math.Min(dt * rate, remaining);
            if (applied <= 0) return new BoostStep(time, 0.0);
            // Lands exactly on the cap so rounding cannot leave a sliver before morning.
            return new BoostStep(applied >= remaining ? morningCap : time + applied, applied);
        }
    }

    /// <summary>
    ///     Fires once per quarter second of accumulated time.
    /// </summary>
    public sealed class TimeSyncTimer
    {
        public const double IntervalSeconds = 0.25;

        private double elapsed;

        public bool Tick(double dt)
        {
            // Non-positive and NaN steps are ignored. Any excess past the interval is dropped, not
            // carried, so ticks never come in bursts.
            if (dt > 0 && !double.IsNaN(dt)) elapsed += dt;
            // A small tolerance, so accumulated rounding does not delay a tick by a frame.
            if (elapsed + 1e-9 < IntervalSeconds) return false;
            elapsed = 0;
            return true;
        }

        public void Reset() => elapsed = 0;
    }

    /// <summary>
    ///     The players present and how many of them sleep.
    /// </summary>
    public readonly struct SleepCounts : IEquatable<SleepCounts>
    {
        public int Players { get; }
        public int Sleeping { get; }

        public SleepCounts(int players, int sleeping)
        {
            Players = Math.Max(0, players);
            // Sleepers are clamped to the players, so Sleeping never exceeds Players.
            Sleeping = Math.Max(0, Math.Min(Players, sleeping));
        }

        /// <summary>
        ///     At least one player, every one of them sleeping.
        /// </summary>
        public bool AllInBed => Players > 0 && Sleeping >= Players;

        public bool Equals(SleepCounts other) => Players == other.Players && Sleeping == other.Sleeping;
        public override bool Equals(object obj) => obj is SleepCounts other && Equals(other);
        public override int GetHashCode() => Players * 397 ^ Sleeping;
        public override string ToString() => Sleeping + "/" + Players;
    }

    public readonly struct TestingOffsets
    {
        public const int MaxFake = 80;
        public const int DefaultFakeTotalPlayers = 10;
        public const int DefaultSimulatePlayersInBed = 1;
        public static TestingOffsets Off => new TestingOffsets(false, 0, 0);

        public bool Enabled { get; }
        public int FakeTotalPlayers { get; }
        public int SimulatePlayersInBed { get; }

        public TestingOffsets(bool enabled, int fakeTotalPlayers, int simulatePlayersInBed)
        {
            Enabled = enabled;
            FakeTotalPlayers = Clamp(fakeTotalPlayers, 0, MaxFake);
            // Clamped after the total, so simulated sleepers never exceed fake players.
            SimulatePlayersInBed = Clamp(simulatePlayersInBed, 0, FakeTotalPlayers);
        }

        internal static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }
}
