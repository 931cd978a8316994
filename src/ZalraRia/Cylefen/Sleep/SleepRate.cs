using System;
using System.Buffers.Binary;

namespace ZalraRia.Cylefen.Sleep
{
    /// <summary>
    ///     The display math of the sleep HUD: boost percentage, chevron animation, compact mode
    ///     and lit pillows.
    /// </summary>
    public static class SleepHud
    {
        /// <summary>
        ///     Settings-menu bounds for the player count above which the HUD renders compact.
        /// </summary>
        public const int DefaultCompactAbove = 5;
        public const int MinCompactAbove = 1;
        public const int MaxCompactAbove = 20;

        /// <summary>
        ///     The chevron step time, slowest at no boost and fastest at a full boost.
        /// </summary>
        public const double SlowestChevronStepSeconds = 0.35;
        public const double FastestChevronStepSeconds = 0.08;

        /// <summary>The caption's percentage for an extra rate against its ceiling.</summary>
        public static double LabelPercent(double extraRate, double maxExtraRate)
            => 100.0 * BoostFraction(extraRate, maxExtraRate);

        /// <summary>
        ///     The boost's fraction of its ceiling, at most 1. A non-positive ceiling or rate
        ///     reads zero.
        /// </summary>
        public static double BoostFraction(double extraRate, double maxExtraRate)
        {
            // Negated comparisons also turn NaN inputs into zero.
            if (!(maxExtraRate > 0) || !(extraRate > 0)) return 0;
            return Math.Min(1, extraRate / maxExtraRate);
        }

        /// <summary>
        ///     Whole percent, with anything not above 0.0001 shown as +0%.
        /// </summary>
        public static string Label(double percent)
        {
            if (!(percent > 0.0001)) return "+0%";
            return "+" + percent.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        ///     The chevron step time for a boost fraction: lerps between the two
        ///     tempos above, fast at fraction one. NaN and out-of-range inputs clamp.
        /// </summary>
        public static double ChevronStepSeconds(double boostFraction)
        {
            // Example: fraction 0.5 gives 0.35 - 0.27 * 0.5 = 0.215 s per step.
            var fraction = double.IsNaN(boostFraction) ? 0 : Math.Max(0, Math.Min(1, boostFraction));
            return SlowestChevronStepSeconds + (FastestChevronStepSeconds - SlowestChevronStepSeconds) * fraction;
        }

        /// <summary>
        ///     Which step of the four-step cycle the given time reads as. Non-positive or NaN
        ///     inputs rest at zero.
        /// </summary>
        public static int ChevronStep(double elapsedSeconds, double stepSeconds)
        {
            if (!(stepSeconds > 0) || !(elapsedSeconds > 0)) return 0;
            // Cycles 0, 1, 2, 3, where step 3 leaves every chevron dark.
            return (int)(Math.Floor(elapsedSeconds / stepSeconds) % 4);
        }

        /// <summary>The three chevrons' lit states at a cycle step.</summary>
        public static bool[] ChevronLit(int step)
            => new[] { step >= 0 && step <= 2, step >= 1 && step <= 2, step == 2 };

        /// <summary>One chevron's lit state at a cycle step; indices outside the three read unlit.</summary>
        public static bool ChevronLit(int step, int index) => index >= 0 && index < 3 && step >= index && step <= 2;

        /// <summary>Whether the HUD renders compact for this many players.</summary>
        public static bool Compact(int players, int compactAbove)
            => players > Math.Max(MinCompactAbove, Math.Min(MaxCompactAbove, compactAbove));

        /// <summary>
        /// Invariant culture keeps the digits fixed whatever the player's locale.
        /// </summary>
        public static string Ratio(int sleeping, int players)
            => sleeping.ToString(System.Globalization.CultureInfo.InvariantCulture)
               + "/" + players.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        ///     How many pillows glow: one per sleeper, at most the number of pillows.
        /// </summary>
        public static int LitPillows(int sleeping, int pillows)
            => Math.Max(0, Math.Min(pillows, sleeping));
    }

    /// <summary>
    ///     The sleep HUD's caption line, built once per change instead of per frame. Keyed on the
    ///     format, the exact counts and the rounded percentage, so a change in any of them
    ///     rebuilds the line and anything else leaves it alone.
    /// </summary>
    public sealed class SleepHudCaption
    {
        private string template;
        private string text;
        private int sleeping;
        private int players;
        private double percent;

        /// <summary>
        ///     <paramref name="percent"/> is the caption's own measure (SleepHud.LabelPercent).
        /// </summary>
        public string Text(string format, int sleeping, int players, double percent)
        {
            // Matches SleepHud.Label's boundary: anything not above 0.0001 renders +0%.
            var rounded = !(percent > 0.0001) ? 0 : Math.Round(percent, MidpointRounding.ToEven);
            // Doubles are compared exactly; after rounding to whole percents this matches the
            // displayed text.
            if (text != null && template == format && this.sleeping == sleeping && this.players == players &&
                this.percent == rounded)
                return text;

            template = format;
            this.sleeping = sleeping;
            this.players = players;
            this.percent = rounded;
            return text = string.Format(System.Globalization.CultureInfo.InvariantCulture, format, sleeping, players)
                          + "   " + SleepHud.Label(rounded);
        }
    }
}
