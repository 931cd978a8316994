using System;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime;

internal static class CylefenSeasons
{
    static ConfigEntry<string> facts;
    static CylefenSyncReceipt receipt = new();
    static SeasonReading reading;
    static long generation = -1;
    static float nextRead;

    internal static void Initialize(ConfigFile file)
    {
        facts = CyribexConfig.BindHidden(file, "Seasons",
            "Effective Facts", "",
            "Managed by Cylefen: optional season facts from the host. Do not edit.",
            ConfigScope.World);
        SynchronizationManager.OnConfigurationSynchronized += Synchronized;
    }

    static void Synchronized(object sender, ConfigurationSynchronizationEventArgs args)
    {
        if (args.UpdatedPluginGUIDs?.Contains(Plugin.Guid) is true) receipt.Observe();
        nextRead = 0;
    }

    internal static SeasonReading Current => reading;
    internal static bool NightActive => reading.Active &&
        Plugin.Settings is not null && CylefenModules.Active(CylefenModule.Seasons) &&
        Plugin.Settings.Get<bool>(CylefenSettings.Seasons.NightLength);
    internal static float Dawn => NightActive ? reading.Dawn : 0.15f;

    internal static float Drain(float current, bool fuelFree) => SeasonRules.Drain(current,
        reading, Plugin.Settings is not null && Plugin.Settings.Get<bool>(CylefenSettings.Seasons.FuelBurn),
        fuelFree);
    internal static bool Heat(bool current) => SeasonRules.Heat(current, reading,
        Plugin.Settings is not null && Plugin.Settings.Get<bool>(CylefenSettings.Seasons.TorchHeat));

    static string Scope() => "1|" + Cyribex.Crucible.Plugin.Session.WorldId.ToString(CultureInfo.InvariantCulture) + "|" +
        Convert.ToBase64String(Encoding.UTF8.GetBytes(Cyribex.Crucible.Plugin.Session.SessionId)) + "|";

    /// <summary>Polls only the Crucible seasons capability at a bounded rate.</summary>
    internal static void Tick()
    {
        if (!Cyribex.Crucible.Plugin.IsReady || !CylefenModules.ProductActive(out _) ||
            ZNet.instance == null || !Cyribex.Crucible.Plugin.Session.AuthorityReady ||
            Cyribex.Crucible.Plugin.Session.WorldId == 0 || string.IsNullOrEmpty(Cyribex.Crucible.Plugin.Session.SessionId))
        {
            reading = default; generation = -1; nextRead = 0; return;
        }
        var session = Cyribex.Crucible.Plugin.Session;
        if (generation != session.Generation) { reading = default; generation = session.Generation; nextRead = 0; }
        if (Time.unscaledTime < nextRead) return;
        nextRead = Time.unscaledTime + 0.25f;

        if (session.IsAuthority && ZNet.instance.IsServer())
        {
            var current = "";
            try
            {
                if (Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve("cyribex.seasons.facts",
                    SeasonRules.Version, out Func<string> read)) current = read() ?? "";
            }
            catch (Exception) { current = ""; }
            if (!SeasonRules.TryParse(current, ref reading)) current = "";
            var fact = current.Length == 0 ? "" : Scope() + current;
            if (facts is not null && facts.Value != fact) CyribexConfig.Amend(facts, Plugin.Guid,
                ConfigScope.World, fact, null, true);
        }
        else
        {
            var current = receipt.CurrentGeneration == session.Generation && facts is not null
                ? CyribexConfig.Effective(facts, Plugin.Guid, ConfigScope.World, "", true) : "";
            var scope = Scope();
            SeasonRules.TryParse(current.StartsWith(scope, StringComparison.Ordinal)
                ? current.Substring(scope.Length) : "", ref reading);
        }
    }

    internal static double NextMorning(EnvMan env) => SeasonRules.NextMorning(ZNet.instance.GetTimeSeconds(),
        env.m_dayLengthSec, Dawn);
    internal static float SleepFraction(EnvMan env)
    {
        if (!NightActive || env.m_debugTimeOfDay || ZNet.instance == null || env.m_dayLengthSec <= 0)
            return env.GetDayFraction();
        return SeasonRules.Rescale((float)(ZNet.instance.GetTimeSeconds() %
            env.m_dayLengthSec / env.m_dayLengthSec), Dawn);
    }

    internal static void Shutdown()
    {
        SynchronizationManager.OnConfigurationSynchronized -= Synchronized;
        facts = null; receipt = new(); reading = default; generation = -1; nextRead = 0;
    }
}

[HarmonyPatch]
internal static class SeasonalNightPatches
{
    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.RescaleDayFraction))]
    [HarmonyPrefix]
    static bool Rescale(float fraction, ref float __result)
    {
        if (!CylefenSeasons.NightActive) return true;
        __result = SeasonRules.Rescale(fraction, CylefenSeasons.Dawn);
        return false;
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.GetMorningStartSec))]
    [HarmonyPostfix]
    static void Morning(EnvMan __instance, int day, ref double __result)
    {
        if (CylefenSeasons.NightActive)
            __result = ((double)day + CylefenSeasons.Dawn) * __instance.m_dayLengthSec;
    }

    [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.SkipToMorning))]
    [HarmonyPrefix]
    static bool Skip(EnvMan __instance)
    {
        if (!CylefenSeasons.NightActive || ZNet.instance == null || !ZNet.instance.IsServer()) return true;
        var now = ZNet.instance.GetTimeSeconds();
        __instance.m_skipToTime = CylefenSeasons.NextMorning(__instance);
        __instance.m_timeSkipSpeed = (__instance.m_skipToTime - now) / 12.0;
        __instance.m_skipTime = true;
        return false;
    }
}
