using System;
using System.Buffers.Binary;

namespace ZalraRia.Cylefen.Sleep
{
    public readonly struct BoostSettings
    {
        public const float DefaultBonusMultiplier = 0.6f;
        public const float DefaultBonusIncrementScale = 20f;
        public const float MaxBonusMultiplier = 1f;
        public const float MaxBonusIncrementScale = 30f;
        public static BoostSettings Default => new BoostSettings(true, DefaultBonusMultiplier, DefaultBonusIncrementScale);

        public bool PartialBoost { get; }
        /// <summary>
        ///     Multiplier on the partial boost, clamped to 0..1; NaN reads as the default.
        /// </summary>
        public float BonusMultiplier { get; }
        public float BonusIncrementScale { get; }

        public BoostSettings(bool partialBoost, float bonusMultiplier, float bonusIncrementScale)
        {
            PartialBoost = partialBoost;
            BonusMultiplier = Range(bonusMultiplier, MaxBonusMultiplier, DefaultBonusMultiplier);
            BonusIncrementScale = Range(bonusIncrementScale, MaxBonusIncrementScale, DefaultBonusIncrementScale);
        }

        private static float Range(float value, float max, float fallback)
            => float.IsNaN(value) ? fallback : Math.Max(0f, Math.Min(max, value));
    }

    public static class SleepRate
    {
        /// <summary>
        ///     The players are the larger of the character and session counts; the testing offsets
        ///     add fake players and sleepers on top.
        /// </summary>
        public static SleepCounts Count(int characterZdos, int sessionPlayers, int realSleeping, TestingOffsets testing)
        {
            // The larger count is taken rather than the sum, so one player seen by both sources
            // counts once.
            var players = Math.Max(Math.Max(0, characterZdos), Math.Max(0, sessionPlayers));
            var sleeping = Math.Max(0, realSleeping);
            if (testing.Enabled)
            {
                players += testing.FakeTotalPlayers;
                sleeping += testing.SimulatePlayersInBed;
            }

            return new SleepCounts(players, sleeping);
        }

        /// <summary>
        ///     The partial boost: nothing while the window is closed, at one player, with no
        ///     sleepers or a full bed; otherwise sleepers over (players - 1), times BonusMultiplier,
        ///     times BonusIncrementScale.
        /// </summary>
        public static double ExtraRate(SleepCounts counts, BoostSettings settings, bool windowOpen)
        {
            if (!windowOpen || !settings.PartialBoost) return 0;
            var players = counts.Players;
            var sleeping = counts.Sleeping;
            // A full bed returns zero here; that case belongs to the full skip.
            if (players <= 1 || sleeping <= 0 || sleeping >= players) return 0;

            // One awake player is left out of the divisor. Example: 2 of 5 asleep with defaults
            // gives 2/4 * 0.6 * 20 = 6.
            var fraction = (double)sleeping / (players - 1);
            return settings.BonusMultiplier * fraction * settings.BonusIncrementScale;
        }

        /// <summary>
        /// The ceiling ExtraRate reaches, when all but one sleep: 0.6 * 20 = 12 by default.
        /// </summary>
        public static double MaxExtraRate(BoostSettings settings)
            => settings.PartialBoost ? (double)settings.BonusMultiplier * (double)settings.BonusIncrementScale : 0;
    }

    public readonly struct SleepReading
    {
        public const int MaximumPlayers = SleepCommands.MaxPlayers;
        public const double MaximumExtraRate = SleepCommands.MaxExtraRate;

        /// <summary>
        ///     The reading before any state has arrived.
        /// </summary>
        public static SleepReading Closed => default;

        private SleepReading(bool windowOpen, int players, int sleeping, int required, double extraRate,
            bool skipRunning, float skipProgress)
        {
            WindowOpen = windowOpen;
            Players = players;
            Sleeping = sleeping;
            Required = required;
            ExtraRate = extraRate;
            SkipRunning = skipRunning;
            SkipProgress = skipProgress;
        }

        public bool WindowOpen { get; }
        public int Players { get; }
        public int Sleeping { get; }
        public int Required { get; }
        public double ExtraRate { get; }
        /// <summary>
        ///     Whether the night skip is running.
        /// </summary>
        public bool SkipRunning { get; }

        /// <summary>
        ///     The running skip's progress, 0..1; 0 when the skip is not running.
        /// </summary>
        public float SkipProgress { get; }

        /// <summary>
        /// Every player present is required, capped at MaximumPlayers.
        /// </summary>
        public static int RequiredFor(int players) => Math.Max(0, Math.Min(MaximumPlayers, players));

        /// <summary>
        ///     The skip's progress: elapsed over (target - start), clamped to 0..1, with a target not
        ///     after the start reading as complete, and NaN or infinite inputs as 0.
        /// </summary>
        public static float ProgressBetween(double startSeconds, double targetSeconds, double nowSeconds)
        {
            if (!Finite(startSeconds) || !Finite(targetSeconds) || !Finite(nowSeconds)) return 0f;
            // Written as a negated comparison so a target at or before the start reads complete
            // instead of dividing by zero.
            if (!(targetSeconds > startSeconds)) return 1f;
            return (float)Math.Max(0.0, Math.Min(1.0, (nowSeconds - startSeconds) / (targetSeconds - startSeconds)));
        }

        /// <summary>
        ///     Normalises a decoded state for the HUD: counts and rate clamped into their bounds,
        ///     a non-finite rate read as zero, and the skip's progress clamped, or zero when the
        ///     skip is not running or the progress is NaN.
        /// </summary>
        public static SleepReading From(SleepState state, bool skipRunning, float skipProgress)
        {
            var players = Math.Max(0, Math.Min(MaximumPlayers, state.Players));
            var sleeping = Math.Max(0, Math.Min(players, state.Sleeping));
            var extraRate = Finite(state.ExtraRate) ? Math.Max(0.0, Math.Min(MaximumExtraRate, state.ExtraRate)) : 0.0;
            // The reading counts as running if either the state's full skip or the local tracker
            // says so.
            var running = state.FullSkip || skipRunning;
            var progress = running && !float.IsNaN(skipProgress)
                ? Math.Max(0f, Math.Min(1f, skipProgress))
                : 0f;
            return new SleepReading(state.WindowOpen, players, sleeping, RequiredFor(players), extraRate, running,
                progress);
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        public override string ToString() => (WindowOpen ? "open " : "closed ") + Sleeping + "/" + Players +
                                             " need " + Required + " rate " + ExtraRate +
                                             (SkipRunning ? " skip " + SkipProgress : "");
    }

    public sealed class SkipProgressTracker
    {
        public bool Running { get; private set; }

        private double start;
        private double target;

        /// <summary>
        ///     Tracks one run of the night skip against the local clock: start and target are
        ///     taken on the first running sample. Progress is zero when not running.
        /// </summary>
        public float Update(bool skipRunning, double nowSeconds, double targetSeconds)
        {
            if (!skipRunning)
            {
                Running = false;
                return 0f;
            }

            // Start and target are latched on the first running sample; later target values are
            // ignored until the skip stops.
            if (!Running)
            {
                Running = true;
                start = nowSeconds;
                target = targetSeconds;
            }

            return SleepReading.ProgressBetween(start, target, nowSeconds);
        }

        public void Reset() => Running = false;
    }

    public readonly struct SleepState : IEquatable<SleepState>
    {
        public bool WindowOpen { get; }
        public int Players { get; }
        public int Sleeping { get; }

        /// <summary>The extra time rate on top of the normal one.</summary>
        public double ExtraRate { get; }

        /// <summary>Whether the extra rate is positive.</summary>
        public bool Boosting { get; }

        /// <summary>
        ///     Whether the group is in vanilla's full skip.
        /// </summary>
        public bool FullSkip { get; }

        /// <summary>
        ///     The total boost applied; 0 where the server reports none.
        /// </summary>
        public double BoostTotal { get; }

        /// <summary>
        ///     Per-station breakdown of <see cref="BoostTotal"/>; null when the state carries none.
        /// </summary>
        public StationBoostTotals? StationTotals { get; }

        public SleepState(bool windowOpen, int players, int sleeping, double extraRate, bool boosting,
            bool fullSkip, double boostTotal = 0)
            : this(windowOpen, players, sleeping, extraRate, boosting, fullSkip, boostTotal, null)
        {
        }

        public SleepState(bool windowOpen, int players, int sleeping, double extraRate, bool boosting,
            bool fullSkip, double boostTotal, StationBoostTotals? stationTotals)
        {
            WindowOpen = windowOpen;
            Players = players;
            Sleeping = sleeping;
            ExtraRate = extraRate;
            Boosting = boosting;
            FullSkip = fullSkip;
            BoostTotal = boostTotal;
            StationTotals = stationTotals;
        }

        /// <summary>
        /// Keeps the station totals out: the new state carries none.
        /// </summary>
        public SleepState WithBoostTotal(double boostTotal) =>
            new SleepState(WindowOpen, Players, Sleeping, ExtraRate, Boosting, FullSkip, boostTotal);

        public SleepState WithStationTotals(double boostTotal, StationBoostTotals totals) =>
            new SleepState(WindowOpen, Players, Sleeping, ExtraRate, Boosting, FullSkip, boostTotal, totals);

        public bool Equals(SleepState other)
            => WindowOpen == other.WindowOpen && Players == other.Players && Sleeping == other.Sleeping
               && ExtraRate.Equals(other.ExtraRate) && Boosting == other.Boosting
               && FullSkip == other.FullSkip && BoostTotal.Equals(other.BoostTotal)
               && Nullable.Equals(StationTotals, other.StationTotals);

        public override bool Equals(object obj) => obj is SleepState other && Equals(other);

        public override int GetHashCode()
            => Players * 397 ^ Sleeping * 31 ^ ExtraRate.GetHashCode() ^ (WindowOpen ? 1 : 0) ^
               (Boosting ? 2 : 0) ^ (FullSkip ? 4 : 0) ^ BoostTotal.GetHashCode();

        public override string ToString() =>
            $"window={WindowOpen} {Sleeping}/{Players} rate={ExtraRate} boosting={Boosting} skip={FullSkip} boostTotal={BoostTotal}";
    }
}
