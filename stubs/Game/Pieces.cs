// Stand-in for the game's built pieces and stations: Piece, ward, bed, door, fireplace, smoke, effect areas, pickables, plants, smelter, cooking station, fermenter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps each piece's state on the ZDO of its ZNetView, so a component without a valid view reads
/// defaults, and many writes are skipped unless the local process owns that ZDO. Wards and effect
/// areas are found through static lists that Awake fills and OnDestroy empties. Timed pieces store
/// ZNet.GetTime ticks on the ZDO and later subtract them. The fireplace burns the elapsed seconds
/// divided by m_secPerFuel, so 6 seconds at 3 per fuel takes 2 fuel. Pickables come back once the
/// minutes since picking exceed m_respawnTimeMinutes, and StationClock returns the seconds since
/// its previous call, then stores the new time.
/// </summary>
public class Piece : MonoBehaviour
{
    public static int s_ghostLayer = 30;
    public ZNetView m_nview;

    void Awake() => m_nview = GetComponent<ZNetView>();
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public void SetCreator(long uid) { if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }
    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new();
    public float m_radius = 10f;
    public Piece m_piece;
    public ZNetView m_nview;
    public List<long> m_permitted = new();

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }
    void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    public bool IsInside(Vector3 point, float radius)
    {
        var p = transform.position;
        return Math.Sqrt((point.x - p.x) * (point.x - p.x) + (point.z - p.z) * (point.z - p.z)) <= m_radius + radius;
    }

    // Denied where an enabled ward covers the point and neither belongs to nor permits the local player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long id = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return !m_allAreas.Any(a => a && a.IsEnabled() && a.IsInside(point, radius) && a.m_piece.GetCreator() != id && !a.IsPermitted(id));
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2 }
    static readonly List<EffectArea> s_all = new();
    public Type m_type;

    void Awake() => s_all.Add(this);
    void OnDestroy() => s_all.Remove(this);

    // An active area of the type whose sphere holds the point.
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) =>
        s_all.FirstOrDefault(a => a && a.gameObject.activeInHierarchy && (a.m_type & type) != 0 && a.GetComponent<SphereCollider>() is { } s
            && Vector3.Distance(a.transform.position, point) <= s.radius + radius);
}

public class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_spawnPoint) return;
        var point = new GameObject("spawnpoint");
        point.transform.SetParent(transform, false);
        m_spawnPoint = point.transform;
    }

    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner) : 0L;
    public bool IsMine() => GetOwner() == Game.instance.GetPlayerProfile().GetPlayerID();
    public Vector3 GetSpawnPoint() => m_spawnPoint.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid()) return "";
        long owner = GetOwner();
        return Localization.instance.Localize(owner == 0L ? "$piece_bed_unclaimed\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_claim"
            : IsMine() ? "$piece_bed_yours\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep" : "$piece_bed_owned");
    }

    // An unowned bed is claimed and becomes the spawn point; one's own bed is slept in when the checks pass.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || human is not Player player || !m_nview.IsValid()) return false;
        var profile = Game.instance.GetPlayerProfile();
        long owner = GetOwner();
        if (owner == 0L)
        {
            if (!CheckExposure(player)) return false;
            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(ZDOVars.s_owner, profile.GetPlayerID());
            profile.SetCustomSpawnPoint(GetSpawnPoint());
            player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
            return true;
        }
        if (owner != profile.GetPlayerID()) return false;
        if (!EnvMan.CanSleep())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
            return false;
        }
        if (!CheckEnemies(player) || !CheckExposure(player) || !CheckFire(player) || !CheckWet(player)) return false;
        player.AttachStart(m_spawnPoint, gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f), null);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckEnemies(Player human)
    {
        if (!human.IsSensed()) return true;
        human.Message(MessageHud.MessageType.Center, "$msg_bedenemiesnearby");
        return false;
    }

    // This world has no weather or roofs: a bed is always sheltered and dry.
    public bool CheckExposure(Player human) => true;
    public bool CheckWet(Player human) => true;

    public bool CheckFire(Player human)
    {
        if (EffectArea.IsPointInsideArea(GetSpawnPoint(), EffectArea.Type.Heat)) return true;
        human.Message(MessageHud.MessageType.Center, "$msg_bednofire");
        return false;
    }
}

public class Door : MonoBehaviour
{
    public ZNetView m_nview;
    public ItemDrop m_keyItem;
    public bool m_invertedOpenClosedText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    public bool CanInteract() => m_nview && m_nview.IsValid();

    public bool HaveKey(Humanoid player, bool message = true)
    {
        if (m_keyItem == null || player.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name)) return true;
        if (message) player.Message(MessageHud.MessageType.Center, "$msg_door_needkey");
        return false;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !CanInteract() || !HaveKey(character)) return false;
        m_nview.InvokeRPC("UseDoor", true);
        return true;
    }

    // Closed (0) opens forward (1) or backward (-1); open closes.
    public void RPC_UseDoor(long uid, bool forward)
    {
        if (!CanInteract()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) == 0 ? (forward ? 1 : -1) : 0);
    }
}

// Burns fuel while lit (state 1); checked every two seconds.
public class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;
    public string m_name = "$piece_fire";
    public bool m_infiniteFuel;
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public float m_hoverOffset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        var zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f) zdo.Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
        InvokeRepeating("UpdateFireplace", 0f, 2f);
    }

    void RPC_ToggleOn(long sender)
    {
        if (!m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state, 1) == 1 ? 0 : 1);
    }

    public float GetHoverOffset() => m_hoverOffset;

    public bool IsBurning()
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        var zdo = m_nview.GetZDO();
        return zdo.GetInt(ZDOVars.s_state, 1) == 1 && (m_infiniteFuel || zdo.GetFloat(ZDOVars.s_fuel) > 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFireplace()
    {
        if (!m_nview || !m_nview.IsOwner() || !ZNet.instance) return;
        var zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(ZDOVars.s_lastTime, now);
        zdo.Set(ZDOVars.s_lastTime, now);
        if (!IsBurning() || m_infiniteFuel) return;
        float used = (float)(TimeSpan.FromTicks(now - last).TotalSeconds / m_secPerFuel);
        zdo.Set(ZDOVars.s_fuel, Math.Max(0f, zdo.GetFloat(ZDOVars.s_fuel) - used));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid()) return "";
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        return Localization.instance.Localize(m_name + "\n( $piece_fire_fuel " + Math.Ceiling(fuel) + "/" + m_maxFuel + " )");
    }
}

public class SmokeSpawner : MonoBehaviour
{
    public float m_interval = 0.5f;
    public float m_lastSpawnTime;
    public bool m_blocked;
    public int m_spawned;

    void Update()
    {
        float time = Time.time;
        if (time - m_lastSpawnTime > m_interval) Spawn(time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(float time)
    {
        if (TestBlocked()) return;
        m_lastSpawnTime = time;
        m_spawned++;
    }

    public bool TestBlocked() => m_blocked;
}

// Picked state and time live on the ZDO; a picked one comes back after m_respawnTimeMinutes.
public class Pickable : MonoBehaviour
{
    public ZNetView m_nview;
    public string m_name = "$item_pickable";
    public float m_respawnTimeMinutes;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("UpdateRespawn", 10f, 10f);
    }

    void UpdateRespawn()
    {
        if (m_nview && m_nview.IsOwner() && GetPicked() && m_respawnTimeMinutes > 0f && ShouldRespawn()) SetPicked(false);
    }

    public bool GetPicked() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_picked);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPicked(bool picked)
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_picked, picked);
        if (picked && m_respawnTimeMinutes > 0f && ZNet.instance) zdo.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldRespawn()
    {
        long picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
        return (ZNet.instance.GetTime() - new DateTime(picked)).TotalMinutes > m_respawnTimeMinutes;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetPicked() ? "" : Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
}

public class Plant : MonoBehaviour
{
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsOwner() && ZNet.instance && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double TimeSincePlanted()
    {
        DateTime now = ZNet.instance.GetTime();
        return (now - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, now.Ticks))).TotalSeconds;
    }
}

// The time since the last call, from the ZDO's stored time.
static class StationClock
{
    internal static double Delta(ZNetView nview)
    {
        var zdo = nview.GetZDO();
        DateTime now = ZNet.instance.GetTime();
        long last = zdo.GetLong(ZDOVars.s_startTime, now.Ticks);
        zdo.Set(ZDOVars.s_startTime, now.Ticks);
        return Math.Max(0.0, (now - new DateTime(last)).TotalSeconds);
    }
}

public class Smelter : MonoBehaviour
{
    public ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetDeltaTime() => StationClock.Delta(m_nview);
}

public class CookingStation : MonoBehaviour
{
    public ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDeltaTime() => (float)StationClock.Delta(m_nview);
}

// A batch starts when an item is added to an empty fermenter.
public class Fermenter : MonoBehaviour
{
    public ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.GetZDO() != null) m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetFermentationTime()
    {
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime);
        return start == 0L ? -1.0 : (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_AddItem(long sender, string name)
    {
        if (!m_nview.IsOwner() || m_nview.GetZDO().GetString(ZDOVars.s_content) != "") return;
        m_nview.GetZDO().Set(ZDOVars.s_content, name);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }
}
