/*
 * Opens and closes doors automatically for the local player. A Harmony postfix on Door.Awake
 * registers each usable door along with its colliders, kind and piece. Tick throttles to one Check
 * every 0.05 seconds while the Doors module and its switch are on. Check walks a snapshot of the
 * registered doors, builds facts and distances for each nearby one, asks that door's DoorTracker
 * for an action and carries it out, then drops destroyed doors. Shutdown bumps a generation
 * counter so a Check still running stops, and a checking flag blocks re-entry into Check and keeps
 * Shutdown from clearing lists in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cylefen.Conversion;
using ZalraRia.Cylefen.Doors;
using ZalraRia.Cylefen.Integration;
using Jotunn.Utils;
using UnityEngine;
using ZalraRia.Cylefen.Config;

namespace ZalraRia.Cylefen.Runtime;

public static class DoorManager
{
    public static int Count => doors.Count;

    private const float CheckSeconds = 0.05f;
    private const float NearMargin = 2f;

    /// <summary>
    /// Holds per-door tracker state. Destroyed doors stay as keys until Check finds them null.
    /// </summary>
    private static readonly Dictionary<Door, Tracked> doors = new();
    private static readonly List<Door> deadDoors = new();
    /// <summary>
    /// Reused on every Check to avoid allocations, and cleared in Check's finally block.
    /// </summary>
    private static readonly List<Player> othersPool = new();
    private static readonly List<KeyValuePair<Door, Tracked>> doorSnapshot = new();
    /// <summary>
    /// True while Check runs. It blocks re-entry from callbacks such as Interact and keeps Shutdown
    /// from clearing the lists being iterated.
    /// </summary>
    private static bool checking;
    /// <summary>
    /// Incremented by Shutdown. Check compares it for each door and returns once it has changed.
    /// </summary>
    private static int generation;

    private static ZalraRia.Cyribex.Crucible.CyribexLog? log;

    public static void Initialize(ZalraRia.Cyribex.Crucible.CyribexLog logger) => log = logger;

    public static void Shutdown()
    {
        generation++;
        doors.Clear();
        // While a Check is iterating, its finally block clears these lists instead.
        if (!checking)
        {
            deadDoors.Clear();
            othersPool.Clear();
            doorSnapshot.Clear();
        }
        timer = 0f;
        wasEnabled = false;
        lastPlayer = null;
    }

    private sealed class Tracked
    {
        public readonly DoorTracker Tracker = new();
        public Collider[] Colliders = Array.Empty<Collider>();
        public DoorKind Kind = DoorKinds.Other;
        public Piece? Piece;
    }

    internal static void Register(Door door)
    {
        // Skips headless runs, ghost placement previews, doors without a network view or ZDO, and
        // doors already registered.
        if (door == null || !ZalraRia.Cyribex.Crucible.CyribexHeadless.AllowsUi
            || door.gameObject.layer == Piece.s_ghostLayer || door.m_nview == null || door.m_nview.GetZDO() == null
            || doors.ContainsKey(door))
        {
            return;
        }
        doors[door] = new Tracked
        {
            Colliders = door.GetComponentsInChildren<Collider>(true),
            Kind = DoorKinds.ForPrefab(Utils.GetPrefabName(door.gameObject)),
            Piece = door.GetComponent<Piece>()
        };
    }

    // Both the module and the switch are checked every door check, so
    // turning the module off stops doors at once, with nobody standing
    // in range needing to trigger it.
    private static bool Enabled =>
        CylefenModules.Active(CylefenModule.Doors) && Plugin.Settings.Get(CylefenSettings.Doors.EnableAutoDoor);
    private static float timer;
    private static Player? lastPlayer;
    private static bool wasEnabled;

    public static void Tick(float dt)
    {
        if (checking || !Plugin.Ready || Plugin.Settings == null || !ZalraRia.Cyribex.Crucible.CyribexHeadless.AllowsUi)
        {
            return;
        }

        // Runs every frame, before the throttle, so a key press is not missed between checks.
        ToggleKey();

        // Example: with dt 0.02 the timer reaches 0.06 on the third frame and a check runs. The
        // extra 0.01 is dropped because the timer is reset to zero.
        timer += dt;
        if (timer < CheckSeconds)
        {
            return;
        }
        timer = 0f;

        var player = Player.m_localPlayer;
        // A new or missing local player resets every tracker, so state built for the previous
        // player is not reused.
        if (player != lastPlayer)
        {
            foreach (var tracked in doors.Values)
            {
                tracked.Tracker.Reset();
            }

            lastPlayer = player;
        }

        var enabled = Enabled;
        // Trackers are reset once on the change from on to off, so none carries state across the
        // switch.
        if (!enabled && wasEnabled)
        {
            foreach (var tracked in doors.Values)
            {
                tracked.Tracker.Reset();
            }
        }
        wasEnabled = enabled;

        if (player == null || player.IsDead() || !enabled)
        {
            return;
        }

        Check(player);
    }

    private static void Check(Player player)
    {
        if (checking)
        {
            return;
        }
        checking = true;
        // Captured so that a Shutdown during this loop is noticed at the next door.
        var session = generation;
        try
        {
        // Iterates a copy, so changes to the dictionary during the loop, such as Shutdown clearing
        // it, do not break enumeration.
        doorSnapshot.Clear();
        doorSnapshot.AddRange(doors);
        var settings = Plugin.Settings;
        var keepOpen = settings.Get(CylefenSettings.Doors.KeepOpenWhileOthersNear);
        // The largest open distance of any kind plus 2. For example, open distances of 3 and 5
        // give 7, which is compared squared as 49 below.
        var maxRange = DoorKinds.All.Max(k => settings.Door(k).Item2) + NearMargin;
        var position = player.transform.position;
        othersPool.Clear();
        // Other players are only gathered when keep-open is on, because otherwise they never
        // affect the result.
        if (keepOpen)
        {
            foreach (var other in Player.GetAllPlayers())
            {
                if (other != null && other != player && !other.IsDead())
                {
                    othersPool.Add(other);
                }
            }
        }
        deadDoors.Clear();
        foreach (var entry in doorSnapshot)
        {
            if (session != generation)
            {
                // Leaving here still runs the finally block, which clears the shared lists.
                return;
            }
            var door = entry.Key;
            var tracked = entry.Value;
            // A destroyed Unity object compares equal to null but still works as a dictionary key,
            // so it is collected for removal.
            if (door == null)
            {
                deadDoors.Add(door!);
                continue;
            }
            // Far doors are skipped only while their tracker is neither in range nor auto-opened,
            // so a door it opened still gets its closing step.
            if (!tracked.Tracker.InRange && !tracked.Tracker.AutoOpened
                && (door.transform.position - position).sqrMagnitude > maxRange * maxRange)
            {
                continue;
            }
            if (door.m_nview == null || !door.m_nview.IsValid())
            {
                continue;
            }
            var zdo = door.m_nview.GetZDO();
            if (zdo == null)
            {
                continue;
            }
            // An auto-opened door that currently cannot be interacted with is left untouched for
            // this check.
            if (tracked.Tracker.AutoOpened && !door.CanInteract())
            {
                continue;
            }
            var doorSettings = settings.Door(tracked.Kind);
            var mechanic = doorSettings.Item1;
            // masterEnabled is fixed to true because Tick has already returned when the module or
            // its switch is off.
            var automationEnabled = DoorRules.AutomationEnabled(mechanic, tracked.Kind.HasCheckForKey, doorSettings.Item4,
                new DoorFacts(masterEnabled: true, isGhost: door.gameObject.layer == Piece.s_ghostLayer,
                    canInteract: door.CanInteract(), creatorId: tracked.Piece != null ? tracked.Piece.GetCreator() : 0L,
                    localPlayerId: player.GetPlayerID(), hasKeyItem: door.m_keyItem != null,
                    playerHasKey: door!.m_keyItem != null && door.HaveKey(player, false)));

            // Another player counts as near when within this kind's close distance, which is
            // Item3.
            var someoneOtherNear = keepOpen && othersPool.Any(o =>
                Distance(door, tracked, o.transform.position) <= doorSettings.Item3);

            // Item2 is this kind's open distance and Item3 its close distance, both measured to
            // the door's colliders.
            var action = tracked.Tracker.Step(new DoorTick(
                distance: Distance(door, tracked, position),
                openDistance: doorSettings.Item2,
                closeDistance: doorSettings.Item3,
                automationEnabled: automationEnabled,
                state: zdo.GetInt(ZDOVars.s_state),
                invertedText: door.m_invertedOpenClosedText,
                keepOpenWhileOthersNear: keepOpen,
                otherPlayerWithinClose: someoneOtherNear));

            switch (action)
            {
                case DoorAction.Open:
                    // An exception from Interact is logged, and the loop moves on to the next
                    // door.
                    try
                    {
                        door.Interact(player, false, false);
                    }
                    catch (Exception e)
                    {
                        log?.Warning($"Door interaction failed: {e.GetType().Name}: {e.Message}");
                    }

                    break;
                case DoorAction.Close:
                    // Close sends the door RPC with a fixed argument of true instead of going
                    // through Interact.
                    door.m_nview.InvokeRPC("UseDoor", true);
                    break;
            }
        }

        // Removal happens after the loop and acts on the live dictionary, not the snapshot.
        if (deadDoors.Count > 0)
        {
            foreach (var door in deadDoors)
            {
                doors.Remove(door);
            }

            deadDoors.Clear();
        }
        }
        finally
        {
            deadDoors.Clear();
            othersPool.Clear();
            doorSnapshot.Clear();
            checking = false;
        }
    }

    /// <summary>
    /// Builds world-space boxes from enabled, non-trigger colliders and lets DoorDistance measure
    /// from the point to them, also passing the door's position.
    /// </summary>
    private static double Distance(Door door, Tracked tracked, Vector3 point)
    {
        var colliders = tracked.Colliders
            .Where(c => c != null && c.enabled && !c.isTrigger)
            .Select(c => new Box(
                new Vec3(c.bounds.min.x, c.bounds.min.y, c.bounds.min.z),
                new Vec3(c.bounds.max.x, c.bounds.max.y, c.bounds.max.z)));
        var d = door.transform.position;
        return DoorDistance.ToPlayer(new Vec3(d.x, d.y, d.z), colliders,
            new Vec3(point.x, point.y, point.z));
    }

    private static void ToggleKey()
    {
        var settings = Plugin.Settings;
        // The key works whenever the product is active, even when the Doors module is stepped
        // aside.
        if (!CylefenModules.ProductActive(out _) || !ZalraRia.Cyribex.Crucible.CyribexInput.Pressed(
            settings.Shortcut(CylefenSettings.Doors.ToggleKey)))
        {
            return;
        }
        if (!settings.Get(CylefenSettings.Doors.AutoDoorsAllowed))
        {
            CylefenText.Centre(CylefenText.Text("doors_not_allowed"), log);
            return;
        }

        // A refused change returns without showing any message.
        if (!settings.TryChange(CylefenSettings.Doors.EnableAutoDoor))
        {
            return;
        }
        var entry = (BepInEx.Configuration.ConfigEntry<bool>)settings.Entry(CylefenSettings.Doors.EnableAutoDoor);
        // Flips the stored switch. Enabled reads it again on the next check, so doors react within
        // 0.05 seconds.
        entry.Value = !entry.Value;
        CylefenText.Centre(CylefenText.Text(entry.Value ? "doors_on" : "doors_off"), log);
    }
}

[HarmonyLib.HarmonyPatch]
internal static class DoorPatches
{
    /// <summary>
    /// Runs after every Door.Awake, so each door that appears is offered to Register.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Door), nameof(Door.Awake))]
    [HarmonyLib.HarmonyPostfix]
    private static void Awake(Door __instance) => DoorManager.Register(__instance);

    private static void UseDoorSignature(Door door) => door.RPC_UseDoor(0L, true);
}
