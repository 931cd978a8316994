/*
 * Keeps, per player and world, a list of bed spawn points the local player owns, saved in that
 * player's custom data. On death it points the profile's custom spawn at the first candidate by
 * distance and keeps the rest as fallbacks. Harmony patches on bed wake and interact, death,
 * spawn-point lookup and removal, and spawn feed the static OwnedBedRespawn. All of its state is
 * bound to a scope of player ID, world UID and session generation, and is dropped when any of
 * these change. Changes seen while no matching local player exists are queued and replayed on
 * spawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime;

internal static class OwnedBedRespawn
{
    internal const string KeyPrefix = "cyribex.cylefen.beds.";
    /// <summary>
    /// A queued add or remove of one point, tagged with the scope it was seen in so it is replayed
    /// only into that same scope.
    /// </summary>
    private struct Change { internal string Scope; internal ZalraRia.Cylefen.Beds.BedPoint Point; internal bool Add; }
    private static readonly List<Change> pending = new();
    /// <summary>
    /// Holds every candidate from the last death in distance order; fallback holds those still
    /// untried after the current spawn target.
    /// </summary>
    private static readonly List<ZalraRia.Cylefen.Beds.BedPoint> ordered = new();
    private static readonly List<ZalraRia.Cylefen.Beds.BedPoint> fallback = new();
    /// <summary>
    /// Beds the local player just interacted with, mapped to the unscaled time by which their
    /// ownership is read regardless.
    /// </summary>
    private static readonly Dictionary<Bed, float> claims = new();
    private static string currentScope, fallbackScope;
    private static bool seeded;
    /// <summary>
    /// -1 marks no bound session, so the first bind always differs from it.
    /// </summary>
    private static long generation = -1;

    /// <summary>
    /// Every gate must hold: UI allowed, product active, sleep enabled, the nearest-owned-bed
    /// option on, and no conflicting plugin setting.
    /// </summary>
    internal static bool Active
    { get { return Plugin.AllowsUi && CylefenModules.ProductActive(out _) && (Plugin.Settings?.Get<bool>(ZalraRia.Cylefen.Config.CylefenSettings.Sleep.Enabled) ?? false) && Plugin.Settings.Get<bool>(ZalraRia.Cylefen.Config.CylefenSettings.Sleep.NearestOwnedBedRespawn) && SourceAllows(); } }
    private static bool SourceAllows()
    {
        // With that other plugin absent there is no conflict. When it is present, this feature
        // runs only if its instance exposes that bool entry and the entry is off, so a missing
        // entry also disables it.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("milkyteam.openkeep", out var source)) return true;
        return source.Instance != null && source.Instance.Config.TryGetEntry("8. Homestead", "Nearest Bed Respawn", out BepInEx.Configuration.ConfigEntry<bool> entry) && !entry.Value;
    }
    internal static string Scope()
    {
        if (!ZNet.instance || ZNet.instance.GetWorld() == null || ZNet.instance.IsDedicated() || !Game.instance) return null;
        long world = ZNet.instance.GetWorldUID(); var profile = Game.instance.GetPlayerProfile();
        // Player ID 42 in world 7 gives "42@7". A null result when the world, profile or authority
        // session is not ready, or the session is for another world, makes every caller stand
        // down.
        if (world == 0 || profile == null || profile.GetPlayerID() == 0 || !Cyribex.Crucible.Plugin.Session.AuthorityReady || Cyribex.Crucible.Plugin.Session.WorldId != world) return null;
        return profile.GetPlayerID().ToString(CultureInfo.InvariantCulture) + "@" + world.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Only the world UID goes in the key; the player part comes from storing it in that player's
    /// own custom data.
    /// </summary>
    private static string Key { get { return KeyPrefix + ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture); } }
    /// <summary>
    /// True only when the local player is the profile's player, so writes land in the right
    /// character's data.
    /// </summary>
    private static bool Writable { get { return Player.m_localPlayer && Game.instance && Game.instance.GetPlayerProfile() != null && Player.m_localPlayer.GetPlayerID() == Game.instance.GetPlayerProfile().GetPlayerID(); } }
    private static ZalraRia.Cylefen.Beds.BedPoint Point(Vector3 v) { return new ZalraRia.Cylefen.Beds.BedPoint(v.x, v.y, v.z); }
    private static Vector3 Position(ZalraRia.Cylefen.Beds.BedPoint p) { return new Vector3(p.X, p.Y, p.Z); }
    private static bool BindScope()
    {
        string next = Scope();
        if (!Active || next == null) { Reset(); return false; }
        // A new scope or session generation wipes all cached and queued state before rebinding, so
        // nothing carries across worlds, characters or sessions.
        if (currentScope != next || generation != Cyribex.Crucible.Plugin.Session.Generation) { Reset(); currentScope = next; generation = Cyribex.Crucible.Plugin.Session.Generation; }
        return true;
    }
    internal static List<ZalraRia.Cylefen.Beds.BedPoint> Known()
    {
        // Rechecks the scope so a stale binding reads nothing; the decoded list is new each call,
        // so callers may change it.
        if (!Writable || currentScope == null || Scope() != currentScope) return new();
        return Player.m_localPlayer.m_customData.TryGetValue(Key, out string raw) ? ZalraRia.Cylefen.Beds.BedPoints.Decode(raw) : new();
    }
    private static void Record(ZalraRia.Cylefen.Beds.BedPoint point, bool add)
    {
        if (!BindScope() || !ZalraRia.Cylefen.Beds.BedPoints.Finite(point)) return;
        // Without a writable player the change is queued, replacing any earlier queued change for
        // the same point so only the latest survives.
        if (!Writable) { pending.RemoveAll(c => c.Scope == currentScope && ZalraRia.Cylefen.Beds.BedPoints.Same(c.Point, point)); pending.Add(new Change { Scope = currentScope, Point = point, Add = add }); return; }
        var list = Known();
        // Adding a point already stored, or removing one not stored, returns early without
        // rewriting the data.
        if (add == ZalraRia.Cylefen.Beds.BedPoints.Contains(list, point)) return;
        if (add) list.Add(point); else list.RemoveAll(p => ZalraRia.Cylefen.Beds.BedPoints.Same(p, point));
        Player.m_localPlayer.m_customData[Key] = ZalraRia.Cylefen.Beds.BedPoints.Encode(list);
    }
    private static bool Live(Bed bed) { return bed && bed.m_spawnPoint && bed.m_nview && bed.m_nview.IsValid() && bed.m_nview.GetZDO() != null; }
    internal static void Observe(Bed bed)
    {
        if (!BindScope() || !Live(bed)) return;
        long owner = bed.m_nview.GetZDO().GetLong(global::ZDOVars.s_owner, 0L);
        // A bed with owner 0 or another owner is recorded as a removal, so losing a claim clears
        // its point.
        Record(Point(bed.GetSpawnPoint()), owner != 0 && owner == Game.instance.GetPlayerProfile().GetPlayerID());
    }
    /// <summary>
    /// The bed is rechecked for 5 seconds after the interaction; an interaction at time 100 sets a
    /// final read at 105.
    /// </summary>
    internal static void ClaimMayHaveChanged(Bed bed) { if (BindScope() && Live(bed)) claims[bed] = Time.unscaledTime + 5f; }
    internal static void Tick()
    {
        if (!BindScope()) return;
        // The first writable tick in a scope scans every loaded bed once, catching beds that woke
        // before the player was writable.
        if (Writable && !seeded) { seeded = true; foreach (var bed in UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None)) Observe(bed); }
        // Loops over a copy because entries are removed inside the loop.
        foreach (var entry in claims.ToArray())
        {
            var bed = entry.Key;
            if (!Live(bed)) claims.Remove(bed);
            else if (bed.m_nview.GetZDO().GetLong(global::ZDOVars.s_owner, 0L) == Game.instance.GetPlayerProfile().GetPlayerID() || Time.unscaledTime >= entry.Value) { Observe(bed); claims.Remove(bed); }
        }
    }
    internal static void Died(Player player)
    {
        if (!BindScope() || !Writable || player != Player.m_localPlayer || !player.m_nview || !player.m_nview.IsValid() || !player.m_nview.IsOwner() || !player.IsDead()) return;
        ordered.Clear(); fallback.Clear(); fallbackScope = null;
        var points = Known(); var profile = Game.instance.GetPlayerProfile();
        // The profile's current custom spawn joins the candidates even when not known, unless it
        // is already listed or not finite.
        if (profile.HaveCustomSpawnPoint()) { var custom = Point(profile.GetCustomSpawnPoint()); if (ZalraRia.Cylefen.Beds.BedPoints.Finite(custom) && !ZalraRia.Cylefen.Beds.BedPoints.Contains(points, custom)) points.Add(custom); }
        ZalraRia.Cylefen.Beds.BedPoints.SortByDistance(points, Point(player.transform.position));
        if (points.Count == 0) return;
        // With ordered points B, A, C the spawn goes to B and fallback holds A, C; if B then
        // fails, FailedSpawn moves the spawn to A and leaves C.
        fallbackScope = currentScope; ordered.AddRange(points); profile.SetCustomSpawnPoint(Position(points[0])); fallback.AddRange(points.Skip(1));
    }
    /// <summary>
    /// Empty unless the death list was built in the scope that is current now.
    /// </summary>
    internal static IReadOnlyList<ZalraRia.Cylefen.Beds.BedPoint> Choices() { return fallbackScope == null || fallbackScope != Scope() ? Array.Empty<ZalraRia.Cylefen.Beds.BedPoint>() : ordered.ToArray(); }
    internal static bool Prefer(ZalraRia.Cylefen.Beds.BedPoint point)
    {
        // Only while QuickRespawn reports the choice as current and the death list belongs to this
        // scope.
        if (!QuickRespawn.ChoiceCurrent || !BindScope() || !Writable || fallbackScope != currentScope) return false;
        int i = ordered.FindIndex(p => ZalraRia.Cylefen.Beds.BedPoints.Same(p, point));
        if (i < 0) return false; var actual = ordered[i]; Game.instance.GetPlayerProfile().SetCustomSpawnPoint(Position(actual));
        // The fallback becomes every other candidate in distance order, including ones before the
        // chosen point.
        fallback.Clear(); fallback.AddRange(ordered.Where(p => !ZalraRia.Cylefen.Beds.BedPoints.Same(p, actual))); return true;
    }
    internal static void FailedSpawn(ZalraRia.Cylefen.Beds.BedPoint gone)
    {
        // m_respawnAfterDeath limits this to respawns after a death.
        if (!BindScope() || fallbackScope != currentScope || !Game.instance.m_respawnAfterDeath) return;
        Record(gone, false); ordered.RemoveAll(p => ZalraRia.Cylefen.Beds.BedPoints.Same(p, gone)); fallback.RemoveAll(p => ZalraRia.Cylefen.Beds.BedPoints.Same(p, gone));
        // With no fallback left nothing is set, so the profile stays without a custom spawn.
        if (fallback.Count == 0) return; var next = fallback[0]; fallback.RemoveAt(0); Game.instance.GetPlayerProfile().SetCustomSpawnPoint(Position(next));
    }
    internal static void Gone(Vector3 point) { Record(Point(point), false); }
    internal static void Spawned(Player player)
    {
        if (player != Player.m_localPlayer || !BindScope()) return;
        ordered.Clear(); fallback.Clear(); fallbackScope = null;
        // Copied and cleared first because Record queues the change again if the player is still
        // not writable.
        var intents = pending.ToArray(); pending.Clear();
        foreach (var intent in intents) if (intent.Scope == currentScope) Record(intent.Point, intent.Add);
    }
    internal static void Reset()
    { pending.Clear(); ordered.Clear(); fallback.Clear(); claims.Clear(); currentScope = null; fallbackScope = null; seeded = false; generation = -1; }
    /// <summary>
    /// A snapshot of the live state; Key is left null while no scope exists, since it reads the
    /// world UID.
    /// </summary>
    internal static object Status()
    { return new { Active, Scope = Scope(), Key = Scope() == null ? null : Key, Known = Known().Select(Position).ToArray(), Fallback = fallback.Select(Position).ToArray(), Pending = pending.Count, Claims = claims.Count }; }
}

[HarmonyPatch(typeof(Bed), "Awake")] internal static class OwnedBedSeenPatch { [HarmonyPostfix] private static void After(Bed __instance, bool __runOriginal) { if (__runOriginal) OwnedBedRespawn.Observe(__instance); } }
[HarmonyPatch(typeof(Bed), "Interact")] internal static class OwnedBedClaimPatch { [HarmonyPostfix] private static void After(Bed __instance, Humanoid __0, bool __runOriginal) { if (__runOriginal && __0 == Player.m_localPlayer) OwnedBedRespawn.ClaimMayHaveChanged(__instance); } }
/// <summary>
/// The prefix takes QuickRespawn's state before the original runs; the postfix builds the death
/// list only if the original ran, then always hands the state back.
/// </summary>
[HarmonyPatch(typeof(Player), "OnDeath")] internal static class OwnedBedDeathPatch { [HarmonyPrefix] private static void Before(Player __instance, out QuickRespawn.DeathCall __state) { __state = QuickRespawn.BeforeDeath(__instance); } [HarmonyPostfix] private static void After(Player __instance, bool __runOriginal, QuickRespawn.DeathCall __state) { if (__runOriginal) OwnedBedRespawn.Died(__instance); QuickRespawn.AfterDeath(__instance, __state, __runOriginal); } }
/// <summary>
/// Captures the custom spawn before lookup; if the lookup failed and the game cleared that spawn,
/// the point is treated as gone and the next fallback becomes the custom spawn.
/// </summary>
[HarmonyPatch(typeof(Game), "FindSpawnPoint")] internal static class OwnedBedFallbackPatch { [HarmonyPrefix] private static void Before(Game __instance, out Vector3? __state) { var p = __instance.GetPlayerProfile(); __state = !OwnedBedRespawn.Active || !__instance.m_respawnAfterDeath || p == null || !p.HaveCustomSpawnPoint() ? null : p.GetCustomSpawnPoint(); } [HarmonyPostfix] private static void After(Game __instance, bool __result, bool __runOriginal, Vector3? __state) { var p = __instance.GetPlayerProfile(); if (!__runOriginal || __result || !__state.HasValue || p == null || p.HaveCustomSpawnPoint()) return; var v = __state.Value; OwnedBedRespawn.FailedSpawn(new ZalraRia.Cylefen.Beds.BedPoint(v.x, v.y, v.z)); } }
[HarmonyPatch(typeof(Game), "RemoveCustomSpawnPoint")] internal static class OwnedBedGonePatch { [HarmonyPostfix] private static void After(Vector3 point, bool __runOriginal) { if (__runOriginal) OwnedBedRespawn.Gone(point); } }
/// <summary>
/// Replays queued changes and clears the death list, then resets QuickRespawn for the local player
/// only.
/// </summary>
[HarmonyPatch(typeof(Player), "OnSpawned")] internal static class OwnedBedSpawnedPatch { [HarmonyPostfix] private static void After(Player __instance, bool __runOriginal) { if (__runOriginal) { OwnedBedRespawn.Spawned(__instance); if (__instance == Player.m_localPlayer) QuickRespawn.Reset(); } } }
[HarmonyPatch(typeof(Minimap), "UpdateProfilePins")] internal static class OwnedBedPinsPatch { [HarmonyPostfix] private static void After(Minimap __instance, bool __runOriginal) { if (__runOriginal) OwnedBedPins.Refresh(__instance); } }
[HarmonyPatch(typeof(Minimap), "UpdatePins")] internal static class OwnedBedPinTintPatch { [HarmonyPostfix] private static void After(Minimap __instance, bool __runOriginal) { if (__runOriginal) OwnedBedPins.Tint(__instance); } }
