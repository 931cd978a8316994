/*
 * Harmony patches that pass the game's sleep check, net time update, world save, sleeping update
 * and bed attach and detach on to SleepRuntime. The prefixes on CalculateCanSleep and
 * UpdateSleeping return SleepRuntime's bool, so a false return skips the game's own method. Bed
 * changes are reported both when a player attaches to a bed and when one detaches from it.
 */
using ZalraRia.Cylefen.Sleep;
using HarmonyLib;

namespace ZalraRia.Cylefen.Runtime
{
    /// <summary>
    /// The sleep runtime's hooks into the game's sleep check, net time, world save, sleeping update and
    /// bed attachment.
    /// </summary>
    [HarmonyPatch]
    internal static class SleepPatches
    {
        [HarmonyPatch(typeof(EnvMan), nameof(EnvMan.CalculateCanSleep))]
        [HarmonyPrefix]
        private static bool CanSleep(EnvMan __instance, ref bool __result)
        {
            // __result is passed by ref so SleepRuntime can set the answer the caller receives
            // when it skips the original.
            return SleepRuntime.BeforeCanSleep(__instance, ref __result);
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.UpdateNetTime))]
        [HarmonyPostfix]
        private static void NetTime(ZNet __instance, float dt)
        {
            SleepRuntime.AfterNetTime(__instance, dt);
        }

        // The world's save also writes the boost totals.
        [HarmonyPatch(typeof(ZNet), "SaveWorld")]
        [HarmonyPostfix]
        private static void SaveWorld()
        {
            SleepRuntime.SaveBoostTotal();
        }

        [HarmonyPatch(typeof(Game), nameof(Game.UpdateSleeping))]
        [HarmonyPrefix]
        private static bool UpdateSleeping(Game __instance)
        {
            return SleepRuntime.BeforeUpdateSleeping(__instance);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AttachStart))]
        [HarmonyPostfix]
        private static void AttachStart(Player __instance, bool isBed)
        {
            // Non-bed attachments are ignored.
            if (isBed) SleepRuntime.BedChanged(__instance);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
        [HarmonyPrefix]
        private static void BeforeAttachStop(Player __instance, out bool __state)
        {
            // This is read before the original detaches the player. Harmony passes __state from
            // this prefix to the postfix below.
            __state = __instance.InBed();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AttachStop))]
        [HarmonyPostfix]
        private static void AttachStop(Player __instance, bool __state)
        {
            if (__state) SleepRuntime.BedChanged(__instance);
        }
    }
}
