/*
 * Harmony patches change ocean behaviour while the sleep runtime speeds up time, stand the local
 * player up after a respawn, and publish a sleep reading as a capability for other products. The
 * three ocean patches share `Rate` and the static frame and calm fields of `OceanPatches`.
 * `SleepCapability.Tick` rebuilds `Reading` from either the server's or the received sleep state,
 * and `Provide` packs the latest reading into a tuple whenever a consumer asks for it.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cylefen.Runtime;
using ZalraRia.Cylefen.Sleep;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using OceanRules = ZalraRia.Cylefen.Sleep.OceanRules;

namespace ZalraRia.Cylefen.Runtime;

[HarmonyPatch]
internal static class OceanPatches
{
	static double Rate => SleepRuntime.OceanRate;
	/// <summary>
	/// Multiplier applied to every wave height, starting at 1 so waves are unchanged until the calm
	/// setting eases it toward a target.
	/// </summary>
	static float calmFactor = 1f;
	/// <summary>
	/// These start at -1 so the first frame number seen never matches and the first call always
	/// does its per-frame work.
	/// </summary>
	static int calmFrame = -1, waveFrame = -1;

	[HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.UpdateWaterTime))]
	static class WaveClock
	{
		static bool Prefix()
		{
			bool decouple = Plugin.Ready && Plugin.Settings != null &&
			                Plugin.Settings.Get(CylefenSettings.Ocean.DecoupleWaterWaveSpeed);
			// Returning true lets the vanilla method run unchanged, while false below replaces it.
			if (!OceanRules.DecoupleWaves(decouple, Rate)) return true;
			// The vanilla method once per tick, its arithmetic for a step the rate scales.
			float dayLength = 60f * 60f * 24f;
			float step = OceanRules.WaveClockStep(
				Time.inFixedTimeStep, Time.frameCount, ref waveFrame, Time.deltaTime);
			// The modulo keeps the wrapped clock within 0 to 86400 seconds, while `s_waterTime`
			// keeps growing without a wrap.
			WaterVolume.s_wrappedDayTimeSeconds = (WaterVolume.s_wrappedDayTimeSeconds + step) % dayLength;
			WaterVolume.s_waterTime += step;
			return false;
		}
	}

	[HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.GetWaterSurface))]
	static class WaveHeight
	{
		static void Prefix(ref float waveFactor)
		{
			if (!Plugin.Ready || Plugin.Settings == null) return;
			bool calm = Plugin.Settings.Get(CylefenSettings.Ocean.CalmOceanDuringSleep);
			// When the setting is off, the scaling is skipped only once the factor is back at
			// about 1, so the factor keeps being updated until then.
			if (!calm && Mathf.Approximately(calmFactor, 1f)) return;
			// `GetWaterSurface` runs many times per frame, so the factor is eased once per frame
			// and `Time.deltaTime` is not applied repeatedly.
			if (calmFrame != Time.frameCount)
			{
				calmFrame = Time.frameCount;
				float target = OceanRules.CalmTarget(calm, Rate,
					Plugin.Settings.Get(CylefenSettings.Ocean.OceanCalmMultiplier));
				calmFactor = OceanRules.Approach(calmFactor, target, Time.deltaTime);
			}
			waveFactor *= calmFactor;
		}
	}

	[HarmonyPatch(typeof(Ship), nameof(Ship.UpdateWaterForce))]
	static class BoatImpacts
	{
		static bool Prefix(Ship __instance, float depth, float time)
		{
			if (!Plugin.Ready || Plugin.Settings == null) return true;
			if (!OceanRules.SkipShipWaterForce(
				Plugin.Settings.Get(CylefenSettings.Ocean.PreventBoatSleepImpactDamage),
				Plugin.Settings.Get(CylefenSettings.Ocean.SuppressBoatImpactScreenShake), Rate))
				return true;
			// The skipped method's bookkeeping fields still take this call's depth and time.
			__instance.m_lastDepth = depth;
			__instance.m_lastUpdateWaterForceTime = time;
			return false;
		}
	}
}

/// <summary>Stands the local player up right after a respawn.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
internal static class RespawnStanding
{
	[HarmonyPostfix]
	static void AfterSpawn(Player __instance, bool spawnValkyrie, bool __runOriginal)
	{
		// A false `__runOriginal` means another prefix skipped `OnSpawned`, so there is nothing to
		// undo.
		if (!__runOriginal || spawnValkyrie || !Plugin.AllowsUi) return;
		if (!__instance || __instance != Player.m_localPlayer ||
			!CylefenModules.Active(CylefenModule.Sleep) ||
			Plugin.Settings?.Get(CylefenSettings.Sleep.StandUpOnRespawn) != true ||
			!Game.instance || !Game.instance.m_respawnAfterDeath || !SourceAllows()) return;
		ZNetView nview = __instance.m_nview;
		if (!nview || !nview.IsValid() || !nview.IsOwner() ||
			!__instance.m_animator) return;
		ZDO zdo = nview.GetZDO();
		if (zdo == null) return;
		// The timer, the animator flag and the synced ZDO value are all cleared, so the wake-up
		// state is dropped both locally and in the shared object.
		__instance.m_wakeupTimer = -1f;
		__instance.m_animator.SetBool("wakeup", false);
		zdo.Set(ZDOVars.s_wakeup, false);
	}

	/// <summary>
	/// True when OpenKeep is not loaded, or when it is loaded and its own
	/// Stand Up On Respawn setting exists and is switched off.
	/// </summary>
	static bool SourceAllows()
	{
		// Without OpenKeep loaded, this module decides on its own.
		if (!Chainloader.PluginInfos.TryGetValue("milkyteam.openkeep", out PluginInfo info))
			return true;
		BaseUnityPlugin keep = info.Instance;
		// A null plugin instance or a missing entry gives false, so the stand-up is then left
		// undone.
		return keep != null && keep.Config.TryGetEntry(new ConfigDefinition("8. Homestead",
				"Stand Up On Respawn"), out ConfigEntry<bool> entry) && !entry.Value;
	}
}

/// <summary>
/// The sleep reading, offered to other products as a capability.
/// </summary>
public static class SleepCapability
{
	public static SleepReading Reading { get; private set; }

	readonly static ZalraRia.Cylefen.Sleep.SkipProgressTracker skip =
		new ZalraRia.Cylefen.Sleep.SkipProgressTracker();

	public static void Register(ProductRegistration registration)
	{
		if (registration == null) throw new ArgumentNullException(nameof(registration));
		// The tuple order must match CylefenSleepContract.Pack, since consumers read the fields by
		// position.
		registration.AddCapability<Func<Tuple<bool, int, int, int, double, bool, float>>>(
			"meadworks.cylefen.sleep", CylefenSleepContract.ContractVersion, Provide);
	}

	static Tuple<bool, int, int, int, double, bool, float> Provide()
	{
		// Reading the property once means every field comes from the same snapshot.
		SleepReading read = Reading;
		return CylefenSleepContract.Pack(new CylefenSleepState(read.WindowOpen, read.Players,
			read.Sleeping, read.Required, read.ExtraRate, read.SkipRunning,
			read.SkipProgress));
	}

	public static void Tick()
	{
		EnvMan env = EnvMan.instance;
		ZNet znet = ZNet.instance;
		// An inactive module or missing managers clear the tracker and publish the closed reading.
		if (!CylefenModules.Active(CylefenModule.Sleep) || env == null || znet == null) { Reset(); return; }
		// The server counts its players, so the non-host reads theirs.
		bool server = znet.IsServer();
		// On a non-host, a null `Received` falls back to the default state.
		SleepState state = server ? SleepRuntime.Current : SleepRuntime.Received ?? default;
		bool vanillaSkip = server && env.IsTimeSkipping();
		double now = znet.GetTimeSeconds();
		// Outside vanilla skips and season nights, the target is the morning of the day after the
		// one found at `now` minus 15% of the day length, which is 270 s earlier for an 1800 s
		// day.
		double target = vanillaSkip ? env.m_skipToTime : CylefenSeasons.NightActive
			? CylefenSeasons.NextMorning(env)
			: env.GetMorningStartSec(env.GetDay(now - env.m_dayLengthSec * 0.15) + 1);
		bool running = state.FullSkip || vanillaSkip;
		Reading = SleepReading.From(state, vanillaSkip, skip.Update(running, now, target));
	}

	public static void Reset()
	{
		skip.Reset();
		Reading = SleepReading.Closed;
	}
}
