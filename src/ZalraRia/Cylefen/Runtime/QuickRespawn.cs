/*
 * Watches the local player's death-triggered respawn request and, when enabled, reschedules it
 * with a shorter delay and changes the respawn load threshold while the game searches for the
 * spawn point. Harmony patches on Game.RequestRespawn, _RequestRespawn and FindSpawnPoint feed
 * request counters and last-request fields into QuickRespawn. BeforeDeath snapshots those
 * counters, and AfterDeath captures the request only if exactly one native death request followed
 * in the same frame. A captured request is either handed to a bed choice prompt through
 * TryBeginChoice and CompleteChoice, or rescheduled directly through Schedule. BeforeLoad and
 * AfterLoad bracket each FindSpawnPoint call, writing m_respawnLoadDuration and then restoring it.
 * All state is static, and Reset drops the capture as soon as the game, scope, session generation
 * or settings stop matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Cylefen.Beds;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime
{
    internal static class QuickRespawn
    {
        /// <summary>
        /// Counts RequestRespawn calls whose original ran. Comparing it with a snapshot proves that
        /// exactly one such request happened in between.
        /// </summary>
        private static long sequence;
        /// <summary>
        /// Counts every RequestRespawn entry, including calls whose original another prefix
        /// skipped. ownedAttempt stores its value after our capture or schedule, so any later
        /// request makes the two differ and ends ownership.
        /// </summary>
        private static long attempts;
        private static long ownedAttempt;
        private static long lastRequestFrame;
        private static Player actor;
        private static bool choicePending;
        private static bool chosenLoad;
        private static bool currentBedObserved;
        /// <summary>
        /// A value of -1 means no sample has been taken yet, so the first real count always
        /// registers as a change.
        /// </summary>
        private static int sampleCount = -1;
        private static long sampleIds, sampleRevisions;
        private static float sampleTime, sampleChangedAt;
        private static float choiceDeadline;
        private static Player lastActor;
        private static Game lastGame;
        private static float lastDelay, lastTime;
        private static bool lastAfterDeath;
        /// <summary>
        /// True only while Schedule is calling RequestRespawn itself, so RequestBeginning and
        /// Requested don't Reset the capture because of our own request.
        /// </summary>
        private static bool selfSchedule;
        private static bool captured, requestFired, segmentStarted, segmentDisabled, holding;
        private static string scope;
        private static long generation;
        private static Game game;
        private static BedPoint deathPoint, target;
        private static float deathTime, scheduledDelay, scheduledAt, loadStartedAt;
        private static float baseDuration;
        private static float lastWait;
        private static string holdReason = "none";
        private static int sampleReads, sampleChanges;
        private static float lastBaseThreshold, lastEffectiveThreshold;
        private static float lastWaitBefore, lastWaitAfter;
        private static int loadCalls, appliedCalls, restoredCalls, skippedCalls, thrownCalls, foreignValueCalls;
        /// <summary>
        /// Throttles and judges the area samples through Due, Observe, Settled and Reset. It is
        /// cleared by ResetQuiet and by any segment disable.
        /// </summary>
        private static readonly AreaQuiet quiet = new AreaQuiet();
        /// <summary>
        /// A reused buffer that is emptied before and after each sample, so no ZDO references
        /// outlive a call.
        /// </summary>
        private static readonly List<ZDO> found = new List<ZDO>();
        private static readonly SimulationDistance around = new SimulationDistance(1, 0, false);
        /// <summary>
        /// True only when all of these hold: UI is allowed, the product is active, sleep is
        /// enabled, the quick respawn setting is on, and SourceAllows passes. If Settings is null,
        /// the comparison with true fails.
        /// </summary>
        internal static bool Active => Plugin.AllowsUi && CylefenModules.ProductActive(out _) && Plugin.Settings?.Get(CylefenSettings.Sleep.Enabled) == true && Plugin.Settings.Get(CylefenSettings.Sleep.QuickRespawn) && SourceAllows();
        /// <summary>
        /// True when no plugin with that GUID is loaded. If one is loaded, it needs an instance and
        /// a Homestead "Quick Respawn" bool entry set to false; a missing instance or entry blocks
        /// this feature.
        /// </summary>
        private static bool SourceAllows() => !Chainloader.PluginInfos.TryGetValue("milkyteam.openkeep", out PluginInfo info) || (info.Instance != null && info.Instance.Config.TryGetEntry(new ConfigDefinition("8. Homestead", "Quick Respawn"), out ConfigEntry<bool> quick) && !quick.Value);
        internal sealed class DeathCall { internal Player Actor; internal Game Game; internal long Sequence, Attempts; internal string Scope; internal long Generation; }
        /// <summary>
        /// Before is the native duration, Applied is what BeforeLoad wrote, and Changed marks a
        /// restore that is still due.
        /// </summary>
        internal sealed class LoadCall { internal Game Game; internal float Before, Applied; internal bool Changed; }
        private static BedPoint Point(Vector3 p) => new BedPoint(p.x, p.y, p.z);
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        private static bool CurrentScope() => captured && game && ReferenceEquals(game, Game.instance) && scope == OwnedBedRespawn.Scope() && generation == ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
        private static bool Current() => CurrentScope() && Active;
        /// <summary>
        /// Adds a pending choice and an active OwnedBedRespawn to the PendingOwned conditions.
        /// </summary>
        internal static bool ChoiceCurrent => choicePending && CurrentScope() && OwnedBedRespawn.Active && actor && ReferenceEquals(actor, Player.m_localPlayer) && actor.IsDead() && actor.m_nview && actor.m_nview.IsValid() && actor.m_nview.IsOwner() && attempts == ownedAttempt && game.IsInvoking("_RequestRespawn") && !game.WaitingForRespawn();
        /// <summary>
        /// Holds while the captured player is still the dead local owner and no request has started
        /// since ownedAttempt. The native _RequestRespawn invoke must also still be queued and not
        /// yet waiting.
        /// </summary>
        private static bool PendingOwned() => CurrentScope() && actor && ReferenceEquals(actor, Player.m_localPlayer) && actor.IsDead() && actor.m_nview && actor.m_nview.IsValid() && actor.m_nview.IsOwner() && attempts == ownedAttempt && game.IsInvoking("_RequestRespawn") && !game.WaitingForRespawn();
        /// <summary>
        /// Returns null unless the local, live, network-owned player is about to die under an
        /// active feature. The snapshot holds the counters that AfterDeath expects to advance by
        /// exactly one.
        /// </summary>
        internal static DeathCall BeforeDeath(Player player)
        {
            string cylefenScope = OwnedBedRespawn.Scope();
            if ((!Active && !OwnedBedRespawn.Active) || cylefenScope is null || !Game.instance || !player || !ReferenceEquals(player, Player.m_localPlayer) || player.IsDead() || !player.m_nview || !player.m_nview.IsValid() || !player.m_nview.IsOwner()) return null;
            return new DeathCall { Actor = player, Game = Game.instance, Sequence = sequence, Attempts = attempts, Scope = cylefenScope, Generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation };
        }
        internal static void RequestBeginning(Game instance)
        {
            // Every entry counts, even one later skipped. A request from outside Schedule
            // invalidates any capture.
            attempts++; if (!selfSchedule && captured) Reset();
        }
        /// <summary>
        /// Reached from the finalizer when RequestRespawn threw, so a half-made capture on that
        /// game is released.
        /// </summary>
        internal static void RequestFailed(Game instance) { if (captured && ReferenceEquals(game, instance)) Reset(); }
        internal static void Requested(Game instance, float delay, bool afterDeath, bool original)
        {
            // Requests whose original was skipped don't advance sequence or change the recorded
            // request.
            if (!original) return;
            sequence++; lastGame = instance; lastActor = Player.m_localPlayer;
            lastDelay = delay; lastAfterDeath = afterDeath; lastRequestFrame = Time.frameCount; lastTime = Time.time;
            if (!selfSchedule && captured) Reset();
        }
        internal static void AfterDeath(Player player, DeathCall call, bool original)
        {
            if (call is null || !original) return;
            // Runs before the checks, so a failed check still leaves no earlier capture behind.
            Reset();
            // Accepts only one native death request. For example, with a snapshot of Sequence 4
            // and Attempts 7, sequence must now be 5 and attempts 8. The request must come in this
            // frame with afterDeath set, the DeathSeconds delay, and the invoke still queued.
            if ((!Active && !OwnedBedRespawn.Active) || !ReferenceEquals(player, call.Actor) || !ReferenceEquals(player, Player.m_localPlayer) || !player.IsDead()
                || !ReferenceEquals(call.Game, Game.instance) || call.Scope != OwnedBedRespawn.Scope() || call.Generation != ZalraRia.Cyribex.Crucible.Plugin.Session.Generation
                || sequence != call.Sequence + 1L || attempts != call.Attempts + 1L || !ReferenceEquals(lastActor, player)
                || !ReferenceEquals(lastGame, call.Game) || !lastAfterDeath || lastDelay != RespawnWait.DeathSeconds || lastRequestFrame != Time.frameCount || !call.Game.IsInvoking("_RequestRespawn")
                || call.Game.WaitingForRespawn()) return;
            BedPoint dead = Point(player.transform.position);
            float baseLoadDuration = call.Game.m_respawnLoadDuration;
            // Needs a finite death position, a finite non-negative load duration, and a respawn
            // destination for the distance.
            if (!BedPoints.Finite(dead) || !Finite(baseLoadDuration) || baseLoadDuration < 0f || !TryTarget(call.Game, out BedPoint start)) return;
            captured = true; game = call.Game; actor = player; scope = call.Scope; generation = call.Generation;
            deathPoint = dead; deathTime = lastTime; ownedAttempt = attempts;
            // If opening the prompt triggered another RequestRespawn, attempts moves past this
            // value and the capture is abandoned.
            long choiceAttempt = attempts;
            // Native still owns its normal 10-second timer while the prompt is
            // open. Direct respawn at ten preserves a canceled choice, while a
            // faster return schedules exactly the ready death budget.
            if (OwnedBedChoice.TryOpen(player, OwnedBedRespawn.Choices(), player.transform.position) || attempts != choiceAttempt) return;
            if (!PendingOwned()) return;
            // Reached when the prompt didn't open. If only OwnedBedRespawn is active, nothing is
            // left to shorten.
            if (!Active) { Reset(); return; }
            // The delay comes from the map distance between the death point and the destination,
            // the base load duration, and the time already spent since death.
            Schedule(RespawnWait.DeathDelay(BedPoints.MapDistance(dead, start), baseLoadDuration, Time.time - deathTime));
        }
        private static bool Schedule(float delay)
        {
            // Rejects NaN, infinity or negative delays before anything is touched.
            if (!PendingOwned() || !Finite(delay) || delay < 0f) return false;
            // Our second canonical call is the actual native scheduling point.
            // A clone, hook, or late provider can throw here; then all owned
            // state is released before native exception state propagates.
            Game target = game; Player actor = Runtime.QuickRespawn.actor;
            long before = sequence, beforeAttempts = attempts;
            selfSchedule = true; try { target.RequestRespawn(delay, true); }
            catch { Reset(); throw; } finally { selfSchedule = false; }
            // This must come before the checks, because our own call advanced attempts and
            // PendingOwned compares it with ownedAttempt.
            ownedAttempt = attempts;
            // Our call must have produced exactly one new request for the same game and actor,
            // with this delay, afterDeath set, in this frame. Anything else releases the capture.
            if (sequence != before + 1L || attempts != beforeAttempts + 1L || !ReferenceEquals(lastGame, target)
                || !ReferenceEquals(lastActor, actor) || lastDelay != delay || !lastAfterDeath
                || lastRequestFrame != Time.frameCount || !PendingOwned()) { Reset(); return false; }
            // Kept so that the choice deadline and Status can report when the native request
            // fires.
            scheduledDelay = delay; scheduledAt = Time.time;
            return true;
        }
        /// <summary>
        /// Schedules a delay of 30 for the prompt. For example, scheduledAt 100 gives a deadline of
        /// 130, which is returned to the caller.
        /// </summary>
        internal static bool TryBeginChoice(out float deadline)
        {
            deadline = 0f;
            if (choicePending || !OwnedBedRespawn.Active || !PendingOwned()) return false;
            if (!Schedule(30f)) return false;
            choicePending = true; choiceDeadline = deadline = scheduledAt + scheduledDelay;
            return true;
        }
        internal static bool CompleteChoice()
        {
            if (!ChoiceCurrent) return false;
            bool load = Active;
            // A load choice respawns with no wait. Otherwise the rest of the death budget is
            // scheduled: with death at 50 and the time now 56, the wait is DeathSeconds minus 6,
            // floored at zero.
            float wait = load ? 0f : Math.Max(0f, deathTime + RespawnWait.DeathSeconds - Time.time);
            if (!Schedule(wait)) return false;
            choicePending = false; chosenLoad = load;
            // A plain respawn needs no load handling, so the capture is released once it is
            // scheduled.
            if (!load) { Reset(); return true; }
            return true;
        }
        internal static void AbandonChoice() { if (choicePending) Reset(); }
        /// <summary>
        /// Prefers the profile's custom spawn point and falls back to the start location icon. It
        /// fails if neither is available or the point isn't finite.
        /// </summary>
        private static bool TryTarget(Game instance, out BedPoint destination)
        {
            destination = default;
            PlayerProfile profile = instance.GetPlayerProfile();
            if (profile is not null && profile.HaveCustomSpawnPoint())
            {
                destination = Point(profile.GetCustomSpawnPoint());
                return BedPoints.Finite(destination);
            }
            if (!ZoneSystem.instance || !ZoneSystem.instance.GetLocationIcon(instance.m_StartLocation, out Vector3 start))
                return false;
            destination = Point(start); return BedPoints.Finite(destination);
        }
        internal static void RequestFired(Game instance, bool original)
        { if (original && CurrentScope() && ReferenceEquals(instance, game) && attempts == ownedAttempt) { if (choicePending) { choicePending = false; chosenLoad = Active; } requestFired = true; if (!Active) Reset(); } }
        /// <summary>
        /// Drops the capture when the scope is stale. It also drops it when a pending choice is no
        /// longer current, or, with no choice pending, when the feature has turned off.
        /// </summary>
        internal static void Tick() { if (captured && (!CurrentScope() || (choicePending ? !ChoiceCurrent : !Active))) Reset(); }

        internal static LoadCall BeforeLoad(Game instance, float dt, bool original)
        {
            // Acts only after our own request fired, while the game waits to respawn after death,
            // and only for a positive finite dt.
            if (!original || !Current() || !requestFired || !ReferenceEquals(instance, game) || !instance.m_respawnAfterDeath
                || !instance.WaitingForRespawn() || !Finite(dt) || dt <= 0f) return null;
            PlayerProfile profile = instance.GetPlayerProfile();
            if (profile is null || !profile.HaveCustomSpawnPoint()) return null;
            BedPoint point = Point(profile.GetCustomSpawnPoint());
            float loadDuration = instance.m_respawnLoadDuration, currentWait = instance.m_respawnWait;
            if (!BedPoints.Finite(point) || !Finite(loadDuration) || loadDuration < 0f || !Finite(currentWait)) { segmentDisabled = true; return null; }
            // A segment starts on the first call, or when the native wait has gone back to zero or
            // below.
            bool boundaryStart = !segmentStarted || currentWait <= 0f;
            // A wait that drops mid-segment compared with the value saved by AfterLoad means the
            // timer was reset elsewhere. The segment then stays disabled until Reset.
            if (segmentStarted && currentWait > 0f && currentWait < lastWait)
            { segmentDisabled = true; quiet.Reset(); }
            if (boundaryStart)
            {
                target = point; baseDuration = loadDuration; loadStartedAt = Time.time; segmentStarted = true;
                ResetQuiet();
            }
            else if (target.X != point.X || target.Y != point.Y || target.Z != point.Z || loadDuration != baseDuration)
            { segmentDisabled = true; quiet.Reset(); }
            if (segmentDisabled) return null;
            loadCalls++; lastWaitBefore = currentWait; lastBaseThreshold = loadDuration;
            // A chosen load starts at a zero threshold. Otherwise RespawnWait shortens the
            // threshold by the distance between the death point and the target.
            float effective = chosenLoad ? 0f : RespawnWait.LoadDuration(BedPoints.MapDistance(deathPoint, point), loadDuration);
            holding = false;
            holdReason = "local-authority";
            // Only non-server clients hold. The server path keeps the computed threshold with the
            // reason "local-authority".
            if (ZNet.instance && !ZNet.instance.IsServer())
            {
                if (ZDOMan.instance is null || !ZoneSystem.instance) { segmentDisabled = true; holdReason = "unavailable"; return null; }
                bool settled;
                try { settled = Settled(point); }
                catch (System.Exception) { segmentDisabled = true; holdReason = "sample-failed"; quiet.Reset(); return null; }
                bool ready = settled && (!chosenLoad || currentBedObserved);
                // The hold ends once the native base duration has passed since the segment
                // started, even if the area never settles.
                bool deadline = Time.time - loadStartedAt >= baseDuration;
                holdReason = ready ? "settled" : deadline ? "native-deadline" : chosenLoad && !currentBedObserved ? "bed-arrival" : "quiet";
                if (!ready && !deadline)
                {
                    // Keeps the threshold above the wait for this step. For example, a wait of 2.0
                    // with dt 0.02 raises the threshold to at least 2.02.
                    effective = Math.Max(effective, currentWait + dt);
                    holding = true;
                }
            }
            lastEffectiveThreshold = effective;
            LoadCall call = new LoadCall { Game = instance, Before = loadDuration, Applied = effective, Changed = effective != loadDuration };
            if (call.Changed) { instance.m_respawnLoadDuration = effective; appliedCalls++; }
            return call;
        }
        private static bool Settled(BedPoint at)
        {
            // Between due samples, the last verdict is reused without reading the sectors.
            if (!quiet.Due(Time.time)) return quiet.Settled;
            found.Clear();
            try
            {
                Vector3 point = new Vector3(at.X, at.Y, at.Z);
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), around, found, null);
                // The UID mixes both 64-bit parts of a ZDO id, so low and high
                // differences remain visible.
                if (chosenLoad) currentBedObserved = game.FindBedNearby(point, 5f) is not null;
                long ids = 0L, revisions = 0L;
                // The XOR makes the id hash independent of enumeration order, and summing
                // revisions means any data change moves the total.
                foreach (ZDO z in found) { ids ^= z.m_uid.UserID * 31L + z.m_uid.ID; revisions += (long)z.DataRevision; }
                sampleReads++;
                // Any difference in count, id hash or revision sum counts as a change and stamps
                // the time.
                if (sampleCount != found.Count || sampleIds != ids || sampleRevisions != revisions) { sampleChanges++; sampleChangedAt = Time.time; }
                sampleCount = found.Count; sampleIds = ids; sampleRevisions = revisions; sampleTime = Time.time;
                return quiet.Observe(Time.time, found.Count, ids, revisions);
            }
            finally { found.Clear(); }
        }
        internal static void AfterLoad(LoadCall call, bool original, bool threw = false)
        {
            // A fault must not leave the shortened value installed.
            if (call is null) return;
            // Restores only if the field still holds our value. If another writer changed it,
            // their value is left and counted.
            if (call.Changed && call.Game)
            {
                if (call.Game.m_respawnLoadDuration == call.Applied) { call.Game.m_respawnLoadDuration = call.Before; restoredCalls++; }
                else foreignValueCalls++;
            }
            // Set to false so that a second AfterLoad on the same call can't restore again.
            call.Changed = false;
            // A skipped or faulted original ends the segment, so later calls in this respawn are
            // not changed.
            if (!original || threw)
            {
                segmentDisabled = true;
                if (threw) thrownCalls++; else skippedCalls++;
                quiet.Reset();
                return;
            }
            // Saved for the mid-segment decrease check in the next BeforeLoad.
            lastWaitAfter = lastWait = call.Game.m_respawnWait;
        }

        private static void ResetQuiet()
        {
            quiet.Reset(); currentBedObserved = false;
            sampleCount = -1; sampleIds = sampleRevisions = 0; sampleTime = sampleChangedAt = 0f;
        }

        /// <summary>
        /// The request counters and last-request fields are not cleared, so snapshots taken before
        /// a Reset can still be compared.
        /// </summary>
        internal static void Reset()
        {
            chosenLoad = choicePending = holding = segmentDisabled = segmentStarted = requestFired = captured = false;
            actor = null; ownedAttempt = 0L; choiceDeadline = 0f; scope = null; game = null; generation = 0L;
            deathPoint = target = default; deathTime = scheduledDelay = scheduledAt = loadStartedAt = baseDuration = lastWait = 0f;
            ResetQuiet(); found.Clear(); holdReason = "none";
        }
        /// <summary>
        /// A diagnostic snapshot of the capture, deadlines, thresholds, sampling and call counters.
        /// It reads live Game values when a game exists.
        /// </summary>
        internal static object Status() => new
        {
            configured = Active, captured, scope, sequence, attempts, ownedAttempt, choice = choicePending, choiceDeadline,
            choiceCurrent = ChoiceCurrent, actor = actor ? actor.GetPlayerID().ToString() : null, chosenLoad, scheduledDelay, deathTime,
            scheduledAt, nativeDeadline = scheduledAt + scheduledDelay, requestFired, loadStartedAt, loadDeadline = loadStartedAt + baseDuration,
            deathPoint = new { x = deathPoint.X, y = deathPoint.Y, z = deathPoint.Z },
            target = new { x = target.X, y = target.Y, z = target.Z }, baseDuration,
            currentWait = Game.instance ? Game.instance.m_respawnWait : 0f,
            currentDuration = Game.instance ? Game.instance.m_respawnLoadDuration : 0f,
            lastBaseThreshold, lastEffectiveThreshold, lastWaitBefore, lastWaitAfter,
            disabled = segmentDisabled, holding,
            holdReason, currentBedObserved,
            settled = quiet.Settled, sampleCount, sampleIds, sampleRevisions, sampleTime, sampleChangedAt,
            sampleReads, sampleChanges, loadCalls, appliedCalls, restoredCalls,
            skippedCalls, thrownCalls, foreignValueCalls
        };
    }

    [HarmonyPatch(typeof(Game), "RequestRespawn")]
    internal static class QuickRespawnRequestPatch
    {
        // Priority 800 runs ahead of ordinary plugins while still observing
        // their sequence before native execution.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Before(Game __instance) => QuickRespawn.RequestBeginning(__instance);
        [HarmonyFinalizer]
        private static void Finally(Game __instance, Exception __exception)
        { if (__exception is not null) QuickRespawn.RequestFailed(__instance); }
        [HarmonyPostfix]
        private static void After(Game __instance, float delay, bool afterDeath, bool __runOriginal)
            => QuickRespawn.Requested(__instance, delay, afterDeath, __runOriginal);
    }
    /// <summary>
    /// Tells QuickRespawn when the queued native respawn request actually runs.
    /// </summary>
    [HarmonyPatch(typeof(Game), "_RequestRespawn")]
    internal static class QuickRespawnRequestFiredPatch
    {
        [HarmonyPostfix]
        private static void After(Game __instance, bool __runOriginal)
            => QuickRespawn.RequestFired(__instance, __runOriginal);
    }
    /// <summary>
    /// Running last among prefixes means __runOriginal already reflects whether an earlier prefix
    /// skipped the method.
    /// </summary>
    [HarmonyPatch(typeof(Game), "FindSpawnPoint")]
    internal static class QuickRespawnLoadPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static void Before(Game __instance, float dt, bool __runOriginal, out QuickRespawn.LoadCall __state)
            => __state = QuickRespawn.BeforeLoad(__instance, dt, __runOriginal);

        [HarmonyPostfix]
        private static void After(QuickRespawn.LoadCall __state, bool __runOriginal) => QuickRespawn.AfterLoad(__state, __runOriginal);

        // Restore even when native respawn or another patch faults after our
        // scoped value is mutated.
        [HarmonyFinalizer]
        private static void Finally(QuickRespawn.LoadCall __state, Exception __exception)
        { if (__exception is not null) QuickRespawn.AfterLoad(__state, false, true); }
    }
}
