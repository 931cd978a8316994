using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cylefen.Torches
{
    public readonly struct TorchBurnSettings
    {
        public TorchBurnSettings(bool environmentAffects, bool coldBiomeAffects, float burnRate,
            IReadOnlyList<string> extraWeathers = null)
        {
            EnvironmentAffects = environmentAffects;
            ColdBiomeAffects = coldBiomeAffects;
            // NaN survives Math.Max/Math.Min (they return NaN), so it falls back to the default.
            BurnRate = float.IsNaN(burnRate) || float.IsInfinity(burnRate) ? TorchBurn.DefaultBurnRate
                : Math.Max(0f, Math.Min(1f, burnRate));
            // Null extra weathers become an empty list, so the weather lookups never see null.
            ExtraWeathers = extraWeathers ?? NoWeathers;
        }

        public bool EnvironmentAffects { get; }
        public bool ColdBiomeAffects { get; }
        public float BurnRate { get; }
        public IReadOnlyList<string> ExtraWeathers { get; }

        private static readonly IReadOnlyList<string> NoWeathers = Array.Empty<string>();
    }

    /// <summary>
    ///     Torch fuel drain: burn weather or a cold biome, where the settings allow it, set the drain
    ///     to the configured burn rate; otherwise the torch's own drain stands.
    /// </summary>
    public static class TorchBurn
    {
        public static IReadOnlyList<string> BurnWeathers { get; } =
            Array.AsReadOnly(new[] { "LightRain", "SwampRain", "ThunderStorm", "SnowStorm", "Twilight_SnowStorm" });
        public static IReadOnlyList<string> ColdBiomes { get; } = Array.AsReadOnly(new[] { "Mountain", "DeepNorth" });

        public const float DefaultBurnRate = 0.5f;

        public static bool IsBurnWeather(string environment, TorchBurnSettings settings)
            => environment != null
               && (BurnWeathers.Contains(environment, StringComparer.Ordinal)
                   || settings.ExtraWeathers.Contains(environment, StringComparer.Ordinal));

        public static bool IsColdBiome(string biome)
            => biome != null && ColdBiomes.Contains(biome, StringComparer.Ordinal);

        public static float Drain(float vanillaDrain, TorchBurnSettings settings,
            string environment, string biome, bool endless)
        {
            // An endless torch drains nothing, even in burn weather or a cold biome.
            if (endless) return 0f;
            // Either condition alone sets the drain to the configured rate; the rate replaces the
            // torch's own drain rather than adding to it.
            if (settings.EnvironmentAffects && IsBurnWeather(environment, settings)
                || settings.ColdBiomeAffects && IsColdBiome(biome))
                return settings.BurnRate;
            // A NaN or negative torch drain reads as zero, so the result is never negative or NaN.
            return float.IsNaN(vanillaDrain) || vanillaDrain < 0f ? 0f : vanillaDrain;
        }

        /// <summary>
        ///     Whether a torch pays out of its own durability at all. An endless torch never does.
        /// </summary>
        public static bool UsesFuel(bool endless) => !endless;
    }
}
