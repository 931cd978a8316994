using System;
using System.Globalization;

namespace ZalraRia.Cylefen.Integration
{
    /// <summary>The season facts read from Solstice; default is no reading.</summary>
    public readonly struct SeasonReading
    {
        public SeasonReading(float dawn, float? drain, bool? heat)
        {
            Active = true;
            Dawn = dawn;
            Drain = drain;
            Heat = heat;
        }

        public bool Active { get; }

        /// <summary>The raw day fraction at which the night ends; nightfall is 1 - Dawn.</summary>
        public float Dawn { get; }

        /// <summary>Held-torch durability drain per second, when the season sets one.</summary>
        public float? Drain { get; }

        /// <summary>Whether torches warm this season, when the season decides.</summary>
        public bool? Heat { get; }
    }

    /// <summary>
    ///     Seasonal nights, fuel and warmth. Facts are <c>key=value</c> pairs joined by <c>;</c>:
    ///     <c>dawn</c> (required), <c>drain</c> and <c>heat</c> (0 or 1).
    /// </summary>
    public static class SeasonRules
    {
        public static readonly Version Version = new Version(1, 0);

        /// <summary>Nights are kept to 10-50% of a day.</summary>
        public const float MinDawn = 0.05f, MaxDawn = 0.25f;
        public const float MinDrain = 0.1f, MaxDrain = 5f;

        public static bool TryParse(string text, ref SeasonReading reading)
        {
            reading = default;
            float? dawn = null, drain = null;
            bool? heat = null;
            foreach (var raw in (text ?? "").Split(';'))
            {
                var pair = raw.Trim();
                if (pair.Length == 0) continue;
                var at = pair.IndexOf('=');
                if (at <= 0) return false;
                var value = pair.Substring(at + 1).Trim();
                switch (pair.Substring(0, at).Trim())
                {
                    case "dawn": if (!Number(value, out var d)) return false; dawn = Clamp(d, MinDawn, MaxDawn); break;
                    case "drain": if (!Number(value, out var r)) return false; drain = Clamp(r, MinDrain, MaxDrain); break;
                    case "heat": if (value != "0" && value != "1") return false; heat = value == "1"; break;
                }
            }
            if (!dawn.HasValue) return false;
            reading = new SeasonReading(dawn.Value, drain, heat);
            return true;
        }

        /// <summary>The game's day rescale with the season's dawn in place of the native 0.15.</summary>
        public static float Rescale(float fraction, float dawn)
        {
            if (fraction < dawn) return fraction / dawn * 0.25f;
            if (fraction <= 1f - dawn) return 0.25f + (fraction - dawn) / (1f - 2f * dawn) * 0.5f;
            return 0.75f + (fraction - (1f - dawn)) / dawn * 0.25f;
        }

        /// <summary>The first morning after <paramref name="now"/>.</summary>
        public static double NextMorning(double now, float dayLength, float dawn)
        {
            if (!(dayLength > 0)) return double.PositiveInfinity;
            return (Math.Floor(now / dayLength - dawn) + 1.0 + dawn) * dayLength;
        }

        /// <summary>Fuel-free and endless torches keep priority over the season's drain.</summary>
        public static float Drain(float current, SeasonReading reading, bool enabled, bool fuelFree)
            => enabled && !fuelFree && reading.Active && reading.Drain.HasValue ? reading.Drain.Value : current;

        /// <summary>The season can take warmth away, never add it.</summary>
        public static bool Heat(bool current, SeasonReading reading, bool enabled)
            => enabled && reading.Active && reading.Heat.HasValue ? current && reading.Heat.Value : current;

        private static bool Number(string text, out float value)
            => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !float.IsNaN(value) && !float.IsInfinity(value);

        private static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }
}
