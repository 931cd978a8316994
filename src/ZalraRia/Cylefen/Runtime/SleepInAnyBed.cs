/*
 * Lets the local player sleep in a bed owned by someone else when the Sleep In Any Bed setting is
 * on and the sleep module hasn't stepped aside. A prefix on Bed.Interact takes over only for such
 * beds: it repeats the native sleep checks and attaches the player directly. A postfix on
 * GetHoverText adds the sleep prompt to the same beds, and any exception falls back to native
 * behavior.
 */
using System;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Integration;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime
{
    // The prefix must re-check each bed on every call.
    [HarmonyPatch(typeof(Bed))]
    internal static class SleepInAnyBed
    {
        internal static bool Allowed()
        {
            if (!CylefenModules.ProductActive(out _) || CylefenModules.StepAside.SteppedAside(CylefenModule.Sleep) || Plugin.Settings == null)
                return false;
            return Plugin.Settings.Get(CylefenSettings.Sleep.SleepInAnyBed);
        }

        /// <summary>
        /// Only a valid bed with a nonzero owner other than the local player qualifies, so unowned
        /// and own beds keep native handling.
        /// </summary>
        private static bool OthersBed(Bed bed)
        {
            if (!bed || !bed.m_nview || !bed.m_nview.IsValid() || Game.instance == null)
                return false;
            return bed.GetOwner() != 0 && !bed.IsMine() && Allowed();
        }

        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        private static bool Interact(Bed __instance, Humanoid human, bool repeat,
            ref bool __result, bool __runOriginal)
        {
            // Held interactions and calls whose original another prefix skipped pass through
            // unchanged.
            if (!__runOriginal || repeat) return true;
            try
            {
                if (human is not Player actor || actor != Player.m_localPlayer || !OthersBed(__instance))
                    return true;
                __result = false;
                // Preserve the native sleep checks, then enter through the
                // same attach call that the native bed uses.
                if (!EnvMan.CanSleep())
                {
                    actor.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
                    return false;
                }
                // Any failed check ends the interaction without attaching, and native handling is
                // skipped.
                if (!__instance.CheckEnemies(actor) || !__instance.CheckExposure(actor)
                    || !__instance.CheckFire(actor) || !__instance.CheckWet(actor))
                    return false;
                actor.AttachStart(__instance.m_spawnPoint, __instance.gameObject, true, true,
                    false, "attach_bed", new Vector3(0f, 0.5f, 0f), null);
                return false;
            }
            catch (Exception e)
            {
                // Logs only the first failure, then lets native Interact run.
                if (!warned) { warned = true; Debug.LogWarning("[Cylefen] Sleep In Any Bed skipped: " + e.GetType().Name + ": " + e.Message); }
                return true;
            }
        }

        private static bool warned;

        [HarmonyPatch("GetHoverText")]
        [HarmonyPostfix]
        private static void HoverText(Bed __instance, ref string __result)
        {
            try
            {
                // Empty hover text is left as it is, so the prompt is only ever appended to
                // existing text.
                if (string.IsNullOrEmpty(__result) || !OthersBed(__instance))
                    return;
                __result = __result + Localization.instance.Localize(
                    "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep");
            }
            catch (Exception)
            {
                // The postfix must not create a new hover failure.
            }
        }
    }
}
