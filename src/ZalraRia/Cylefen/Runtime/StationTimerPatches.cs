/*
 * Adjusts crafting-station and growth timers while SleepRuntime reports a station boost. Smelter
 * and cooking deltas are scaled by StationRate when their setting is on. Fermenter, plant and
 * pickable start times in the ZDO are moved forward by a shift from StationTimers.Shift, based on
 * the boost total in ticks and a per-object marker that is read from and written back to the same
 * ZDO. When a fermenter starts or a pickable is picked, the marker is set to the current boost
 * total in ticks, or to -1 when no total is available.
 */
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Sleep;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime
{
    [HarmonyPatch]
    internal static class StationTimerPatches
    {
        /// <summary>
        /// Hashed ZDO keys holding each object's marker.
        /// </summary>
        private static readonly int FermenterMarker = "meadworks.cylefen.fermenter_protected_boost".GetStableHashCode();
        private static readonly int PlantMarker = "meadworks.cylefen.plant_protected_boost".GetStableHashCode();
        private static readonly int PickableMarker = "meadworks.cylefen.pickable_protected_boost".GetStableHashCode();

        private static void ShiftStart(ZNetView nview, int timeKey, int markerKey, bool requireStart, CylefenSetting<bool> setting)
        {
            // Only the owner writes the ZDO, which avoids conflicting shifts from several peers.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return;
            }

            // Fermenters require a started timer. Plants and pickables continue, and their marker
            // can still be updated while the start is 0.
            if (requireStart && zdo.GetLong(timeKey, 0L) == 0L)
            {
                return;
            }

            double total;
            if (!SleepRuntime.TryStationBoostTotal(setting, out total))
            {
                return;
            }

            // A missing marker is read as -1.
            TimerShift shift = StationTimers.Shift(StationTimers.ToTicks(total), zdo.GetLong(markerKey, -1L));
            if (shift.Shift > 0L)
            {
                long start = zdo.GetLong(timeKey, 0L);
                // A zero start is never shifted, so an unset timer stays unset.
                if (start > 0L)
                {
                    zdo.Set(timeKey, start + shift.Shift);
                }
            }

            if (shift.Mark)
            {
                zdo.Set(markerKey, shift.Marker);
            }
        }

        [HarmonyPatch(typeof(Smelter), "GetDeltaTime"), HarmonyPostfix]
        private static void SmelterDelta(ref double __result)
        {
            if (SleepRuntime.StationsOn(CylefenSettings.Stations.ProtectSmelterTimers)) __result = StationTimers.ScaleDelta(__result, SleepRuntime.StationRate);
        }

        [HarmonyPatch(typeof(CookingStation), "GetDeltaTime"), HarmonyPostfix]
        private static void CookingDelta(ref float __result)
        {
            if (SleepRuntime.StationsOn(CylefenSettings.Stations.ProtectCookingTimers)) __result = (float)StationTimers.ScaleDelta(__result, SleepRuntime.StationRate);
        }

        [HarmonyPatch(typeof(Fermenter), "GetFermentationTime"), HarmonyPrefix]
        private static void Fermentation(Fermenter __instance)
        {
            if (__instance != null) ShiftStart(__instance.m_nview, ZDOVars.s_startTime, FermenterMarker, true, CylefenSettings.Stations.ProtectMeadTimers);
        }

        [HarmonyPatch(typeof(Fermenter), "RPC_AddItem"), HarmonyPrefix]
        private static void BeforeFermenterAdd(Fermenter __instance, out long __state)
        {
            // Records the start time before the add, so the postfix can tell whether this add
            // began a new fermentation.
            __state = __instance?.m_nview?.GetZDO()?.GetLong(ZDOVars.s_startTime, 0L) ?? 0L;
        }

        [HarmonyPatch(typeof(Fermenter), "RPC_AddItem"), HarmonyPostfix]
        private static void FermenterAdded(Fermenter __instance, long __state)
        {
            ZNetView nview = __instance is null ? null : __instance.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            ZDO zdo = nview.GetZDO();
            long start = zdo == null ? 0L : zdo.GetLong(ZDOVars.s_startTime, 0L);
            // An unchanged start means no new batch began, so the existing marker is left alone.
            if (start <= 0L || start == __state) return;
            double total;
            zdo.Set(FermenterMarker, SleepRuntime.TryStationBoostTotal(CylefenSettings.Stations.ProtectMeadTimers, out total) ? StationTimers.ToTicks(total) : -1L);
        }

        [HarmonyPatch(typeof(Plant), "TimeSincePlanted"), HarmonyPrefix]
        private static void Planted(Plant __instance)
        {
            if (__instance != null) ShiftStart(__instance.m_nview, ZDOVars.s_plantTime, PlantMarker, false, CylefenSettings.Stations.ProtectCropTimers);
        }

        private static void PickableShift(Pickable pickable)
        {
            // Only picked pickables that can respawn have a running timer to shift.
            if (pickable == null || pickable.m_respawnTimeMinutes <= 0f || !pickable.GetPicked()) return;
            ShiftStart(pickable.m_nview, ZDOVars.s_pickedTime, PickableMarker, false, CylefenSettings.Stations.ProtectPickableTimers);
        }

        /// <summary>
        /// Both this and the hover prefix shift the timer before the game reads the picked time.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "ShouldRespawn"), HarmonyPrefix]
        private static void ShouldRespawn(Pickable __instance) { PickableShift(__instance); }

        [HarmonyPatch(typeof(Pickable), "GetHoverText"), HarmonyPrefix]
        private static void PickableHover(Pickable __instance) { PickableShift(__instance); }

        [HarmonyPatch(typeof(Pickable), "SetPicked"), HarmonyPostfix]
        private static void Picked(Pickable __instance, bool picked)
        {
            if (!picked || __instance == null || __instance.m_respawnTimeMinutes <= 0f) return;
            ZNetView nview = __instance.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            double total;
            nview.GetZDO()?.Set(PickableMarker, SleepRuntime.TryStationBoostTotal(CylefenSettings.Stations.ProtectPickableTimers, out total) ? StationTimers.ToTicks(total) : -1L);
        }
    }
}
