using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using CylefenPlugin = ZalraRia.Cylefen.Runtime.Plugin;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace Cylefen.Tests;

/// <summary>
/// Starts Crucible and Cylefen as the mod loader does (config folder, Load = construct + Awake), runs host
/// frames (Start, then Update) and sets up a small stand-in world; Dispose destroys all of it.
/// </summary>
public sealed class PluginHost : IDisposable
{
    public const long WorldId = 4242;
    public string ConfigDir { get; } = Path.Combine(Path.GetTempPath(), "cylefen-tests-" + Guid.NewGuid().ToString("N"));
    public CruciblePlugin Crucible { get; }
    public CylefenPlugin Plugin { get; private set; }
    public CrucibleUiPlugin Ui { get; private set; }
    public StringWriter Log { get; } = new();
    readonly TextWriter console = System.Console.Out;
    readonly GameObject world = new("world");
    public ZNet ZNet; public EnvMan Env; public Game Game; public Player Player;

    public PluginHost(bool load = true, bool start = true)
    {
        Paths.ConfigPath = ConfigDir;
        Directory.CreateDirectory(ConfigDir);
        System.Console.SetOut(Log);
        CruciblePlugin.Session = SessionSnapshot.Offline;
        Crucible = Chainloader.Load<CruciblePlugin>();
        if (load) Load(start);
    }

    public void Load(bool start = true)
    {
        Plugin = Chainloader.Load<CylefenPlugin>();
        if (start) Frame();
    }

    /// <summary>Loads the Crucible UI plug-in, which kit notices and HUD panels need.</summary>
    public PluginHost WithUi() { Ui = Chainloader.Load<CrucibleUiPlugin>(); return this; }

    /// <summary>Runs n host frames of dt real seconds each.</summary>
    public void Frame(int n = 1, float dt = 0.02f) { for (int i = 0; i < n; i++) Time.Advance(dt); }

    public T Add<T>(string name, Vector3 position = default) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.SetParent(world.transform, false);
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var component = go.AddComponent<T>();
        go.SetActive(true);
        return component;
    }

    /// <summary>A hosted world: server, local player, the session with authority, and the clock at night.</summary>
    public PluginHost World(double netTime = 1150)
    {
        new ZDOMan();
        new ZRoutedRpc();
        ZNet.m_world = new World { m_uid = WorldId, m_name = "Test" };
        ZNet = Add<ZNet>("_ZNet");
        ZNet.SetNetTime(netTime);
        Env = Add<EnvMan>("_EnvMan");
        Game = Add<Game>("_Game");
        Player = Add<Player>("Player");
        Player.SetPlayerID(1);
        Player.m_localPlayer = Player;
        Session(SessionRole.Host);
        return this;
    }

    public static void Session(SessionRole role, long generation = 1) => CruciblePlugin.Session = new SessionSnapshot
    {
        Role = role, SessionId = "session", WorldId = WorldId, Generation = generation,
        AuthorityReady = true, IsAuthority = role != SessionRole.RemoteClient,
    };

    /// <summary>A second player's character, registered as a connected peer.</summary>
    public ZDO AddPeer(long uid)
    {
        var zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
        ZNet.m_peers.Add(new ZNetPeer { m_uid = uid, m_characterID = zdo.m_uid });
        return zdo;
    }

    public void Dispose()
    {
        if (Plugin) UnityEngine.Object.Destroy(Plugin.gameObject);
        if (Ui) UnityEngine.Object.Destroy(Ui.gameObject);
        UnityEngine.Object.Destroy(world);
        UnityEngine.Object.Destroy(Crucible.gameObject);
        Player.m_localPlayer = null;
        ZNet.m_world = null;
        CruciblePlugin.Session = SessionSnapshot.Offline;
        System.Console.SetOut(console);
        try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
    }
}
