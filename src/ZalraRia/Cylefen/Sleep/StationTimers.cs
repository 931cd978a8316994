using System;
using System.Globalization;

namespace ZalraRia.Cylefen.Sleep
{
    /// <summary>
    ///     The boost total each kind of protected station has seen: boost is added to a kind only
    ///     while its protection is on.
    /// </summary>
    public readonly struct StationBoostTotals : IEquatable<StationBoostTotals>
    {
        public StationBoostTotals(double mead, double crops, double pickables)
        {
            Mead = mead;
            Crops = crops;
            Pickables = pickables;
        }

        public double Mead { get; }
        public double Crops { get; }
        public double Pickables { get; }

        public StationBoostTotals Add(double applied, bool mead, bool crops, bool pickables)
            => new StationBoostTotals(mead ? StationTimers.AddBoost(Mead, applied) : Mead,
                crops ? StationTimers.AddBoost(Crops, applied) : Crops,
                pickables ? StationTimers.AddBoost(Pickables, applied) : Pickables);

        /// <summary>The boost total first, then the three station totals.</summary>
        public string Save(double total) => string.Join(";", StationTimers.FormatTotal(total),
            StationTimers.FormatTotal(Mead), StationTimers.FormatTotal(Crops), StationTimers.FormatTotal(Pickables));

        /// <summary>
        ///     Loads only text saved against the same boost total, with every station total inside
        ///     it; anything else leaves <paramref name="totals"/> as it is.
        /// </summary>
        public static bool TryLoad(string text, double total, ref StationBoostTotals totals)
        {
            var parts = (text ?? "").Trim().Split(';');
            if (parts.Length != 4) return false;
            var values = new double[4];
            for (var i = 0; i < 4; i++)
                if (!StationTimers.TryParseTotal(parts[i], out values[i])) return false;
            if (values[0] != total) return false;
            for (var i = 1; i < 4; i++)
                if (values[i] > total) return false;
            totals = new StationBoostTotals(values[1], values[2], values[3]);
            return true;
        }

        public bool Equals(StationBoostTotals other)
            => Mead.Equals(other.Mead) && Crops.Equals(other.Crops) && Pickables.Equals(other.Pickables);
        public override bool Equals(object obj) => obj is StationBoostTotals other && Equals(other);
        public override int GetHashCode() => Mead.GetHashCode() * 397 ^ Crops.GetHashCode() * 31 ^ Pickables.GetHashCode();
    }

    /// <summary>How far a protected timer's start moves, and the marker to store after.</summary>
    public readonly struct TimerShift
    {
        public TimerShift(long shift, bool mark, long marker)
        {
            Shift = shift;
            Mark = mark;
            Marker = marker;
        }

        public long Shift { get; }
        public bool Mark { get; }
        public long Marker { get; }
    }

    /// <summary>
    ///     Keeps station timers on real time while the boost runs: the saved boost total, and the
    ///     shift of a timer's start by the boost it has not yet been credited.
    /// </summary>
    public static class StationTimers
    {
        /// <summary>The boost total never grows past what a state frame carries.</summary>
        public const double MaxTotal = 1e12;

        public static string FileName(long world) => world.ToString(CultureInfo.InvariantCulture) + ".boost";

        public static string FormatTotal(double total) => total.ToString("R", CultureInfo.InvariantCulture);

        public static bool TryParseTotal(string text, out double total)
        {
            if (!double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out total)
                || double.IsNaN(total) || total < 0 || total > MaxTotal)
            {
                total = 0;
                return false;
            }
            return true;
        }

        public static double AddBoost(double total, double applied)
            => applied > 0 && !double.IsInfinity(applied) ? Math.Min(MaxTotal, total + applied) : total;

        /// <summary>Game seconds as the ticks the game stores its timer starts in.</summary>
        public static long ToTicks(double seconds) => (long)(seconds * TimeSpan.TicksPerSecond);

        /// <summary>
        ///     Only the boost since the stored marker moves the start. A missing marker (-1) or one
        ///     past the total (totals were reset) is re-marked without a shift.
        /// </summary>
        public static TimerShift Shift(long total, long marker)
        {
            if (marker == total) return new TimerShift(0L, false, marker);
            if (marker < 0 || marker > total) return new TimerShift(0L, true, total);
            return new TimerShift(total - marker, true, total);
        }

        /// <summary>A station's delta back to real time: the game clock runs 1 + rate times as fast.</summary>
        public static double ScaleDelta(double delta, double rate)
            => rate > 0 && !double.IsInfinity(rate) ? delta / (1.0 + rate) : delta;
    }
}
