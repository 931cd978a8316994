// Stand-in for the game's networking and world-object layer (ZNet, peers, RPC, ZDO storage, ZNetView, ZNetScene, ZDOMan).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps networked object state in memory for one process. ZDOMan hands out ZDOs whose ids pair
/// ZNet.s_uid with a rising counter, and each ZDO stores ints, longs, floats and strings under
/// hashed names, with bools kept as ints 1 or 0. Every write bumps DataRevision. Names are hashed
/// per character with xor and multiply, so one name gives the same int on every run. ZNetView takes
/// its ZDO when it wakes, which needs ZDOMan.instance to exist first, and its RPCs run the
/// registered handler in place with the local uid as sender. ZRoutedRpc, and ZRpc while connected,
/// send nothing and only append each call to their m_sent lists. ZNet's clock advances by frame
/// time only while m_isServer is set, and GetTime turns those seconds into DateTime ticks.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public static readonly ZDOID None = new(0L, 0u);
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_inBed = "inBed".GetStableHashCode();
    public static readonly int s_wakeup = "wakeup".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
}

public sealed class ZDO
{
    readonly Dictionary<int, int> ints = new();
    readonly Dictionary<int, long> longs = new();
    readonly Dictionary<int, float> floats = new();
    readonly Dictionary<int, string> strings = new();
    long owner;
    int prefab;
    Vector3 position;
    public ZDOID m_uid;
    public bool m_valid = true;
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID id, Vector3 position, int prefab, long owner) { m_uid = id; this.position = position; this.prefab = prefab; this.owner = owner; }

    public bool IsValid() => m_valid;
    public long GetOwner() => owner;
    public bool HasOwner() => owner != 0L;
    public bool IsOwner() => owner == ZNet.GetUID();
    public void SetOwner(long uid) { owner = uid; DataRevision++; }
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) { position = pos; DataRevision++; }

    void Changed() => DataRevision++;
    public void Set(int hash, int value) { ints[hash] = value; Changed(); }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, long value) { longs[hash] = value; Changed(); }
    public void Set(int hash, float value) { floats[hash] = value; Changed(); }
    public void Set(int hash, string value) { strings[hash] = value; Changed(); }
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out var v) ? v : defaultValue;
}

public sealed class SimulationDistance
{
    public SimulationDistance(int area, int distantArea, bool includeDistant) { Area = area; DistantArea = distantArea; IncludeDistant = includeDistant; }
    public int Area { get; }
    public int DistantArea { get; }
    public bool IncludeDistant { get; }
}

// Holds every world object's ZDO; a new ZDOMan becomes the instance.
public sealed class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    readonly Dictionary<ZDOID, ZDO> objects = new();
    uint nextId;

    public ZDOMan() => instance = this;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++nextId), position, prefab, ZNet.GetUID());
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : objects.TryGetValue(id, out var zdo) ? zdo : null;

    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        foreach (var zdo in objects.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            int reach = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (reach <= area.Area) sectorObjects.Add(zdo);
            else if (area.IncludeDistant && reach <= area.Area + area.DistantArea) (distantSectorObjects ?? sectorObjects).Add(zdo);
        }
    }
}

// A connection; Invoke records what was sent over it.
public sealed class ZRpc
{
    public bool m_connected = true;
    public readonly List<(string method, object[] args)> m_sent = new();
    public bool IsConnected() => m_connected;
    public void Invoke(string method, params object[] parameters) { if (m_connected) m_sent.Add((method, parameters)); }
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc = new();
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public bool m_ready = true;
    public bool IsReady() => m_ready && m_rpc != null && m_rpc.IsConnected();
}

// Routes calls to all peers; records what was routed.
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; private set; }
    public readonly List<(long target, string method, object[] args)> m_sent = new();
    public ZRoutedRpc() => instance = this;
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => m_sent.Add((targetPeerID, methodName, parameters));
}

public sealed class World
{
    public string m_name = "World";
    public long m_uid;
    public double m_savedNetTime;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;
    public static long s_uid = 1L;
    public bool m_isServer = true;
    public bool m_dedicated;
    public double m_netTime;
    public ZRpc m_serverRpc;
    public List<ZNetPeer> m_peers = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => UpdateNetTime(Time.deltaTime);

    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetNetTime(double time) => m_netTime = time;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZRpc GetServerRPC() => m_isServer ? null : m_serverRpc;
    public int GetNrOfPlayers() => m_peers.Count + (m_dedicated ? 0 : 1);

    // The local player's character plus each peer's.
    public List<ZDO> GetAllCharacterZDOS()
    {
        var list = new List<ZDO>();
        var local = Player.m_localPlayer ? Player.m_localPlayer.m_nview?.GetZDO() : null;
        if (local != null) list.Add(local);
        foreach (var peer in m_peers)
            if (ZDOMan.instance?.GetZDO(peer.m_characterID) is { } zdo) list.Add(zdo);
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNetTime(float dt)
    {
        if (IsServer()) m_netTime += dt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        if (m_world != null) m_world.m_savedNetTime = m_netTime;
    }
}

public class ZNetView : MonoBehaviour
{
    readonly Dictionary<string, Action<long, object[]>> rpcs = new();
    ZDO m_zdo;

    // Takes a new ZDO from ZDOMan; without one the view stays invalid, as an unloaded object.
    void Awake() => m_zdo = ZDOMan.instance?.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }

    public void Register(string name, Action<long> handler) => rpcs[name] = (sender, args) => handler(sender);
    public void Register<T>(string name, Action<long, T> handler) => rpcs[name] = (sender, args) => handler(sender, (T)args[0]);
    public void Register<T1, T2>(string name, Action<long, T1, T2> handler) => rpcs[name] = (sender, args) => handler(sender, (T1)args[0], (T2)args[1]);

    // Delivered at once, as the owner would receive it.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid() && rpcs.TryGetValue(method, out var handler)) handler(ZNet.GetUID(), parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p && p.name.GetStableHashCode() == hash);
    public GameObject FindInstance(ZDOID id) =>
        UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).FirstOrDefault(v => v.GetZDO()?.m_uid == id)?.gameObject;
    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance && ZoneSystem.instance.IsZoneLoaded(point);
}
