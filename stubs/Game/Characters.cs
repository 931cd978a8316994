// Stand-in for the game's characters: Character, Humanoid, Player, monster and animal AI, equipment visuals, items and inventory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters }
    public Faction m_faction;
    public ZNetView m_nview;
    public bool m_dead;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
    public bool IsDead() => m_dead;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this == Player.m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public Inventory m_inventory = new();

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        item.m_durability = Math.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new();
    public float m_maxInteractDistance = 5f;
    public float m_wakeupTimer = -1f;
    public double m_wakeupTime;
    public Dictionary<string, string> m_customData = new();
    public Animator m_animator;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public bool m_sleeping;
    bool attached, attachedToBed;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_animator = GetComponent<Animator>() ?? gameObject.AddComponent<Animator>();
    }

    void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public void SetPlayerID(long playerID) { if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); }
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public bool InBed() => attached && attachedToBed;
    public void SetSleeping(bool sleep) => m_sleeping = sleep;
    public bool IsSensed() => BaseAI.GetAllInstances().Any(ai => ai && ai.GetTargetCreature() == this);

    public bool TakeInput() => !(Chat.instance && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible()
        && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !Minimap.IsOpen();

    public GameObject GetHoverObject()
    {
        FindHoverObject(out GameObject hover, out _);
        return hover;
    }

    // The nearest enabled collider of another object within reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        float range = m_maxInteractDistance;
        float best = float.MaxValue;
        // This stub scans every collider in the scene and picks the one nearest the player,
        // ignoring where the player looks; the game casts a ray from the camera instead.
        foreach (Collider collider in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!collider.enabled || collider.transform.IsChildOf(transform)) continue;
            float distance = Vector3.Distance(transform.position, collider.transform.position);
            if (distance > range || distance >= best) continue;
            best = distance;
            hover = collider.gameObject;
            hoverCreature = collider.GetComponentInParent<Character>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        // Only the attach point and the bed flag are used in this stub; the game also plays the
        // attach animation, hides weapons when asked and applies the other arguments.
        attached = true;
        attachedToBed = isBed;
        if (attachPoint) transform.position = attachPoint.position;
        m_nview?.GetZDO()?.Set(ZDOVars.s_inBed, isBed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!attached) return;
        attached = false;
        if (attachedToBed) m_nview?.GetZDO()?.Set(ZDOVars.s_inBed, false);
        attachedToBed = false;
        m_sleeping = false;
    }

    // After a death respawn the owner plays the wake-up animation.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        // With spawnValkyrie set, this stub does nothing, where the game would play the Valkyrie
        // arrival.
        if (spawnValkyrie || !m_nview || !m_nview.IsOwner() || !Game.instance || !Game.instance.m_respawnAfterDeath) return;
        m_wakeupTimer = 0f;
        m_animator.SetBool("wakeup", true);
        m_nview.GetZDO().Set(ZDOVars.s_wakeup, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        m_dead = true;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        if (this == m_localPlayer && Game.instance) Game.instance.RequestRespawn(10f, true);
    }
}

public class BaseAI : MonoBehaviour
{
    static readonly List<BaseAI> s_instances = new();
    public Character m_targetCreature;
    public float m_viewRange = 50f;
    public float m_hearRange = 20f;

    protected virtual void Awake() => s_instances.Add(this);
    void OnDestroy() => s_instances.Remove(this);

    public static List<BaseAI> GetAllInstances() => s_instances;
    public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction;
    public Character GetTargetCreature() => m_targetCreature;
    /// <summary>
    /// This stub checks distance only; the game also needs a clear line of sight to the target.
    /// </summary>
    public bool CanSeeTarget(Character target) => Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;
    public bool CanHearTarget(Character target) => Vector3.Distance(transform.position, target.transform.position) <= m_hearRange;
}

public class MonsterAI : BaseAI { }
public class AnimalAI : BaseAI { }

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public int m_rightItem;
    public int m_leftItem;
    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;

    // Builds the item's visual from its prefab under the joint.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(itemHash) : null;
        if (!prefab) return null;
        // This stub makes an empty object named after the prefab, with no model or equip effects;
        // the game instantiates the item's visual from the prefab.
        var instance = new GameObject(prefab.name);
        instance.transform.SetParent(joint, false);
        return instance;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public float m_durability = 100f;
        public SharedData m_shared = new();
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name = "";
            public float m_durabilityDrain = 1f;
        }
    }
}

public sealed class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new();
    public bool HaveItem(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
}
