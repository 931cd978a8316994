/*
 * Keeps a registry of fires, filled as each Fireplace wakes, and every half second gives listed
 * player-built fires and any player holding a torch a heat area whose type is copied from the
 * campfire prefab. It also forces endless fuel on chosen fires while remembering each fire's own
 * flag so it can be restored, and scales how fast a held torch wears. The night-only schedule in
 * TorchScheduleRuntime is stepped from here, both on the refresh and whenever the game updates a
 * fire. The fire piece list is parsed from its setting text and cached until that text changes.
 */
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cylefen.Torches;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime;

/// <summary>Fire Cores: a Fireplace's heat, borrowed from the game's own campfire.</summary>
public static class TorchRuntime
{
    /// <summary>
    /// The area is found again by this child name under its anchor, so each anchor holds at most
    /// one area that is reused.
    /// </summary>
    private const string AreaName = "CylefenFireArea";
    private const string CampfirePrefab = "fire_pit";
    private const string TorchPrefab = "Torch";
    /// <summary>
    /// Tick adds dt until this is reached; at dt 0.2 the third call reaches 0.6 and refreshes, and
    /// the timer goes back to 0, dropping the 0.1 over.
    /// </summary>
    private const float RefreshSeconds = 0.5f;

    private static CyribexLog log;
    private static readonly HashSet<Fireplace> fireplaces = new HashSet<Fireplace>();

    /// <summary>The Torch 2.0 schedule walks these too: one registry, one place a fire is found.</summary>
    internal static System.Collections.Generic.IEnumerable<Fireplace> Registered => fireplaces;
    /// <summary>
    /// A fire is a key here only while endless fuel is forced on it, and the value is the flag it
    /// had before.
    /// </summary>
    private static readonly Dictionary<Fireplace, bool> originalInfiniteFuel = new Dictionary<Fireplace, bool>();
    /// <summary>
    /// Each unknown piece name is logged once, even if the list text changes and names it again.
    /// </summary>
    private static readonly HashSet<string> reportedUnknown = new HashSet<string>(System.StringComparer.Ordinal);
    private static float timer;
    /// <summary>The campfire's own area type, read once from the fire pit prefab.</summary>
    private static EffectArea.Type? areaType;
    /// <summary>
    /// Layer of the campfire's area object, given to every area built here.
    /// </summary>
    private static int areaLayer;
    /// <summary>
    /// The setting text last parsed; the list is rebuilt only when the current text differs.
    /// </summary>
    private static string listText;
    private static HashSet<string> listed = new HashSet<string>(System.StringComparer.Ordinal);

    public static void Initialize(ProductRegistration registration, CyribexLog logger)
    {
        log = logger;
        TorchScheduleRuntime.Initialize(registration);
    }

    /// <summary>
    /// The schedule shuts down before the registry is emptied, since it walks the registry to
    /// relight fires; clearing areaType makes the next start read the campfire again.
    /// </summary>
    public static void Shutdown()
    {
        FireComfortRuntime.Shutdown();
        TorchScheduleRuntime.Shutdown();
        foreach (var fire in fireplaces.ToArray()) Detach(fire);
        fireplaces.Clear();
        originalInfiniteFuel.Clear();
        foreach (var player in Player.GetAllPlayers())
            if (player) SetCarrierArea(player, false, CarriedHand.None);
        areaType = null;
    }

    private static bool Active => CylefenModules.Active(CylefenModule.Torches);

    internal static void Register(Fireplace fire)
    {
        // Placement ghosts and fires without a ZDO never join the registry.
        if (fire != null && fire.gameObject.layer != Piece.s_ghostLayer
            && fire.m_nview != null && fire.m_nview.GetZDO() != null)
            fireplaces.Add(fire);
    }

    /// <summary>One step of the runtime: the schedule runs on every call, the fires and the
    /// carried torches are refreshed every half second.</summary>
    public static void Tick(float dt)
    {
        if (!Plugin.Ready || Plugin.Settings == null) return;
        // The schedule's own tick runs on every call, ahead of the half-second timer.
        TorchScheduleRuntime.Tick();
        timer += dt;
        if (timer < RefreshSeconds) return;
        timer = 0f;
        FireComfortRuntime.RefreshHeldSmoke();
        var active = Active;
        // With the module off the campfire is not read; otherwise false means no area type yet,
        // and every area is then switched off.
        var source = !active || EnsureCampfire();

        ReadList();
        // Unity's overloaded null test drops fires that were destroyed.
        fireplaces.RemoveWhere(f => f == null);
        // Unity's null test finds the ones Destroy already killed; whatever the registry still
        // named as an origin goes with them.
        List<Fireplace> gone = null;
        // Keys cannot be removed while they are being enumerated, so the dead ones are gathered
        // first.
        foreach (var registered in originalInfiniteFuel.Keys)
            if (registered == null) { gone = gone ?? new List<Fireplace>(); gone.Add(registered); }
        if (gone != null) foreach (var fire in gone) originalInfiniteFuel.Remove(fire);
        foreach (var fire in fireplaces)
        {
            if (!fire || fire.gameObject.layer == Piece.s_ghostLayer) continue;
            var zNetView = fire.m_nview;
            if (!zNetView || !zNetView.IsValid()) continue;
            var prefab = Utils.GetPrefabName(fire.gameObject);
            var heat = CylefenSeasons.Heat(listed.Contains(prefab));
            // The campfire is left out because its own heat area is where the type came from.
            SetArea(fire.gameObject, TorchFire.PieceIsFire(active && source,
                heat && prefab != CampfirePrefab, fire.IsBurning()));
            RefreshFire(fire);
            // The schedule is applied after the fuel flag is refreshed.
            TorchScheduleRuntime.Apply(fire);
        }

        var warms = CylefenSeasons.Heat(Plugin.Settings.Get<bool>(CylefenSettings.Torches.HeldTorchWarms));
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null) continue;
            var held = HeldTorch(player);
            // The hand is chosen by which slot holds the torch, and the area moves with it.
            SetCarrierArea(player, TorchFire.HeldWarms(active && source, warms,
                held != null, held != null ? held.m_durability : 0f),
                TorchFire.HandFor(held != null && player.m_rightItem == held,
                    held != null && player.m_leftItem == held));
        }
    }

    internal static void RefreshFire(Fireplace fire)
    {
        if (!fire || Plugin.Settings == null || fire.gameObject.layer == Piece.s_ghostLayer) return;
        var zNetView = fire.GetComponent<ZNetView>();
        if (!zNetView || !zNetView.IsValid()) return;

        // Called from the UpdateFireplace prefix as well, so the list is refreshed here too.
        ReadList();
        var active = Active;
        // "Zero Fuel Use" covers only the pieces the comfort rule lights; the endless list is the
        // earlier system and runs on its own, alongside it.
        var comfort = FireComfortRuntime.Target(fire) && Plugin.Settings.Get<bool>(CylefenSettings.Torches.FuelFreeFires);
        // Endless fuel from the list needs both the listing and the EndlessTorches setting.
        var endless = listed.Contains(Utils.GetPrefabName(fire.gameObject)) && Plugin.Settings.EndlessTorches;
        // With the module off, or neither rule holding, the original flag is restored.
        SetEndless(fire, active && (comfort || endless));
    }

    private static void SetCarrierArea(Player player, bool on, CarriedHand hand)
    {
        VisEquipment view = player.GetComponent<VisEquipment>();
        var right = view != null ? view.m_rightHand : null;
        var left  = view != null ? view.m_leftHand : null;
        // If the hand's transform is missing, the player's own transform is used.
        var anchor = hand == CarriedHand.Left ? left ?? player.transform
            : hand == CarriedHand.Right ? right ?? player.transform : player.transform;
        // An area left under an anchor the current hand no longer uses is switched off.
        foreach (var elsewhere in new[] { player.transform, right, left })
        {
            if (elsewhere == null || elsewhere == anchor) continue;
            var stray = elsewhere.Find(AreaName);
            if (stray != null) stray.gameObject.SetActive(false);
        }
        SetArea(player.gameObject, on, anchor);
    }

    /// <summary>Switches the named heat area under <paramref name="anchor"/> (the owner itself by
    /// default) on or off, creating it the first time it is needed.</summary>
    private static void SetArea(GameObject owner, bool on, Transform anchor = null)
    {
        if (owner == null) return;
        anchor = anchor ?? owner.transform;
        var existing = anchor.Find(AreaName);
        // Also switched off while the campfire's type is unknown or None.
        if (!on || !areaType.HasValue || areaType.Value == EffectArea.Type.None)
        {
            if (existing != null) existing.gameObject.SetActive(false);
            return;
        }

        if (existing == null)
        {
            // Built inactive and switched on only at the end, once the collider, body and
            // EffectArea with its type are in place.
            var area = new GameObject(AreaName) { layer = areaLayer };
            area.SetActive(false);
            area.transform.SetParent(anchor, false);
            // A stationary piece's area sits where its own fire area does.
            var source = owner.GetComponent<Rigidbody>() == null
                ? owner.GetComponentsInChildren<EffectArea>(true)
                    .FirstOrDefault(a => a.gameObject != area && (a.m_type & EffectArea.Type.Fire) != 0)
                : null;
            if (source != null) area.transform.position = source.transform.position;
            var sphere = area.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            // A Rigidbody marks a carried owner such as a player, which gets the smaller carried
            // radius.
            sphere.radius = owner.GetComponent<Rigidbody>() != null ? TorchFire.CarriedAreaRadius : TorchFire.AreaRadius;
            if (owner.GetComponent<Rigidbody>() != null)
            {
                // A carried area gets a kinematic body of its own.
                var body = area.AddComponent<Rigidbody>();
                body.isKinematic = true;
                body.useGravity = false;
            }
            var effectArea = area.AddComponent<EffectArea>();
            effectArea.m_type = areaType.Value;
            existing = area.transform;
        }
        // An area that already exists is just switched back on.
        if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
    }

    /// <summary>Restores the game's endlessness flag and switches the area off.</summary>
    private static void Detach(Fireplace fire)
    {
        if (fire == null) return;
        SetArea(fire.gameObject, false);
        SetEndless(fire, false);
    }

    private static void SetEndless(Fireplace fire, bool endless)
    {
        if (endless)
        {
            // The flag is recorded only once, so later calls never store the forced true as the
            // original.
            if (!originalInfiniteFuel.ContainsKey(fire)) originalInfiniteFuel[fire] = fire.m_infiniteFuel;
            fire.m_infiniteFuel = true;
        }
        else if (originalInfiniteFuel.TryGetValue(fire, out var original))
        {
            // Restored only if still true, so a flag turned off meanwhile stays off.
            if (fire.m_infiniteFuel) fire.m_infiniteFuel = original;
            originalInfiniteFuel.Remove(fire);
        }
    }

    private static bool EnsureCampfire()
    {
        // Once read, even as None, later calls return true without looking again; SetArea still
        // builds nothing for None.
        if (areaType.HasValue) return true;
        var campfire = ZNetScene.instance ? ZNetScene.instance.GetPrefab(CampfirePrefab) : null;
        // With no scene or prefab yet, areaType stays unset and the next refresh tries again.
        if (campfire == null) return false;

        var area = campfire.GetComponentsInChildren<EffectArea>(true)
            .FirstOrDefault(a => (a.m_type & EffectArea.Type.Heat) != 0);
        if (area == null)
        {
            log?.Warning("The campfire has no heat area; torches stay vanilla.");
            areaType = EffectArea.Type.None;
            return false;
        }
        // Only the Heat and Fire bits of the campfire's type are copied.
        areaType = area.m_type & (EffectArea.Type.Heat | EffectArea.Type.Fire);
        areaLayer = area.gameObject.layer;
        log?.Verbose("Torch fire area: " + areaType + ", radius " + TorchFire.AreaRadius + " m.");
        return true;
    }

    private static void ReadList()
    {
        var text = Plugin.Settings.Get<string>(CylefenSettings.Torches.FirePieces);
        if (text == listText) return;
        listText = text;
        var names = FirePieceList.Parse(text);
        listed = new HashSet<string>(names, System.StringComparer.Ordinal);
        // Names are checked only when the text changes, so a list parsed before the scene exists
        // is not checked until it is edited.
        if (ZNetScene.instance == null) return;
        foreach (var name in FirePieceList.Unknown(names, n => ZNetScene.instance.GetPrefab(n) != null))
            if (reportedUnknown.Add(name)) log?.Info("Torches.Fire Pieces: unknown piece " + name + " is ignored.");
    }

    private static ItemDrop.ItemData HeldTorch(Humanoid humanoid)
    {
        // The right hand is checked first, so a torch there wins.
        foreach (var item in new[] { humanoid.m_rightItem, humanoid.m_leftItem })
            if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == TorchPrefab)
                return item;
        return null;
    }

    /// <summary>Scales the durability a held torch loses by the configured burn rules and the
    /// season; with fuel-free fires on, a torch does not drain at all.</summary>
    internal static void ScaleDrain(Humanoid humanoid, ItemDrop.ItemData item, ref float dt)
    {
        if (!Active || item == null || item.m_shared == null || item.m_dropPrefab == null
            || item.m_dropPrefab.name != TorchPrefab || Plugin.Settings == null) return;
        var settings = Plugin.Settings;
        if (settings.Get<bool>(CylefenSettings.Torches.FuelFreeFires))
        {
            // With dt at zero the item loses no durability on this call.
            dt = 0f;
            return;
        }
        var original = item.m_shared.m_durabilityDrain;
        var burn = new TorchBurnSettings(
            settings.Get<bool>(CylefenSettings.Torches.EnvironmentAffectsTorch),
            settings.Get<bool>(CylefenSettings.Torches.ColdBiomeAffectsTorch),
            settings.Get<float>(CylefenSettings.Torches.BurnRate));
        var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null;
        var biome = humanoid is Player player ? player.GetCurrentBiome().ToString() : null;
        // Environment, biome and burn rate scale the item's base drain, and the season curve is
        // applied on top.
        var scaled = TorchBurn.Drain(original, burn, env, biome, settings.EndlessTorches);
        // The season curve on top.
        scaled = CylefenSeasons.Drain(scaled, settings.EndlessTorches);
        if (scaled <= 0f)
        {
            dt = 0f;
            return;
        }
        // dt is scaled by the ratio so the game's own drain applies the new rate: original 1,
        // scaled 0.5 and dt 2 give 1; a zero base drain leaves dt as it is.
        if (original > 0f) dt *= scaled / original;
    }
}

[HarmonyPatch]
internal static class TorchPatches
{
    /// <summary>
    /// Every fire is registered as it wakes; Register filters out ghosts.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake))]
    [HarmonyPostfix]
    private static void Awake(Fireplace __instance) => TorchRuntime.Register(__instance);

    /// <summary>
    /// As a prefix, the fuel flag and schedule are set before the game's own update of the fire
    /// runs.
    /// </summary>
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
    [HarmonyPrefix]
    private static void UpdateFire(Fireplace __instance)
    {
        TorchRuntime.RefreshFire(__instance);
        TorchScheduleRuntime.Apply(__instance);
    }

    /// <summary>
    /// dt is passed by reference, so the game drains by the scaled amount.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DrainEquipedItemDurability))]
    [HarmonyPrefix]
    private static void Drain(Humanoid __instance, ItemDrop.ItemData item, ref float dt)
        => TorchRuntime.ScaleDrain(__instance, item, ref dt);
}
