// Stand-in for the game's world services: environment clock, game session and respawn, player profile, zones, water, ships, localisation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class EnvSetup
{
    public string m_name = "Clear";
}

// Day and night follow ZNet's clock: raw fraction 0.15 is dawn (0.25 scaled), 0.85 dusk (0.75 scaled).
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public float m_sleepCooldownSeconds = 30f;
    public bool m_skipTime;
    public double m_skipToTime;
    public double m_timeSkipSpeed = 1.0;
    public EnvSetup m_currentEnv = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => UpdateTimeSkip(Time.deltaTime);

    void UpdateTimeSkip(float dt)
    {
        if (!m_skipTime || !ZNet.instance || !ZNet.instance.IsServer()) return;
        double time = ZNet.instance.GetTimeSeconds() + dt * m_timeSkipSpeed;
        if (time >= m_skipToTime) { time = m_skipToTime; m_skipTime = false; }
        ZNet.instance.SetNetTime(time);
    }

    public static bool CanSleep() => instance && instance.CalculateCanSleep();
    public bool IsTimeSkipping() => m_skipTime;
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public float GetDayFraction() => m_debugTimeOfDay || !ZNet.instance ? m_debugTime
        : RescaleDayFraction((float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CalculateCanSleep()
    {
        float fraction = GetDayFraction();
        var player = Player.m_localPlayer;
        bool rested = !player || !ZNet.instance || ZNet.instance.GetTimeSeconds() - player.m_wakeupTime > m_sleepCooldownSeconds;
        return (fraction < 0.25f || fraction > 0.75f) && rested;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float RescaleDayFraction(float fraction)
    {
        if (fraction >= 0.15f && fraction <= 0.85f) return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
        if (fraction < 0.15f) return fraction / 0.15f * 0.25f;
        return 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public double GetMorningStartSec(int day) => (day + 0.15) * m_dayLengthSec;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        double now = ZNet.instance.GetTimeSeconds();
        m_skipToTime = GetMorningStartSec(GetDay(now - m_dayLengthSec * 0.15) + 1);
        m_timeSkipSpeed = (m_skipToTime - now) / 12.0;
        m_skipTime = true;
    }
}

public sealed class PlayerProfile
{
    /// <summary>
    /// This profile holds a single custom spawn point, whereas the game's profile keeps spawn and
    /// logout points separately for each world.
    /// </summary>
    public long m_playerID = 1L;
    bool haveCustomSpawnPoint;
    Vector3 customSpawnPoint;
    public long GetPlayerID() => m_playerID;
    public bool HaveCustomSpawnPoint() => haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => customSpawnPoint;
    public void SetCustomSpawnPoint(Vector3 point) { haveCustomSpawnPoint = true; customSpawnPoint = point; }
    public void ClearCustomSpawnPoint() => haveCustomSpawnPoint = false;
}

// The session: sleeping, and respawn after death (request, wait for the spawn area, spawn the local player).
public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_noMap;
    public PlayerProfile m_playerProfile = new();
    public bool m_sleeping;
    public bool m_respawnAfterDeath;
    public bool m_requestRespawn;
    public float m_respawnWait;
    public float m_respawnLoadDuration = 8f;
    public string m_StartLocation = "StartTemple";

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update()
    {
        UpdateRespawn(Time.deltaTime);
        UpdateSleeping();
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public bool WaitingForRespawn() => m_requestRespawn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_respawnAfterDeath = afterDeath;
        CancelInvoke("_RequestRespawn");
        Invoke("_RequestRespawn", delay);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void _RequestRespawn()
    {
        m_respawnWait = 0f;
        m_requestRespawn = true;
    }

    void UpdateRespawn(float dt)
    {
        if (!m_requestRespawn || !FindSpawnPoint(out Vector3 point, out _, dt)) return;
        m_requestRespawn = false;
        var player = Player.m_localPlayer;
        if (!player) return;
        player.transform.position = point;
        player.m_dead = false;
        player.m_nview?.GetZDO()?.Set(ZDOVars.s_dead, false);
        player.OnSpawned(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        m_respawnWait += dt;
        // In this stub usedLogoutPoint is always false and the logout point is never tried; the
        // game sets it when it places the player at their logout point.
        usedLogoutPoint = false;
        point = Vector3.zero;
        var profile = GetPlayerProfile();
        if (profile.HaveCustomSpawnPoint())
        {
            var custom = profile.GetCustomSpawnPoint();
            // Spawns only once the wait has passed the load time, so a load time set to the wait holds the spawn.
            if (m_respawnWait <= m_respawnLoadDuration) return false;
            var bed = FindBedNearby(custom, 5f);
            if (bed) { point = bed.GetSpawnPoint(); return true; }
            RemoveCustomSpawnPoint(custom);
            return false;
        }
        return ZoneSystem.instance && ZoneSystem.instance.GetLocationIcon(m_StartLocation, out point);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveCustomSpawnPoint(Vector3 point)
    {
        GetPlayerProfile().ClearCustomSpawnPoint();
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_bedmissing");
    }

    public Bed FindBedNearby(Vector3 point, float maxDistance) =>
        UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None)
            .Where(b => Vector3.Distance(b.GetSpawnPoint(), point) <= maxDistance)
            .OrderBy(b => Vector3.Distance(b.GetSpawnPoint(), point)).FirstOrDefault();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSleeping()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || !EnvMan.instance) return;
        if (m_sleeping)
        {
            if (EnvMan.instance.IsTimeSkipping()) return;
            m_sleeping = false;
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "SleepStop");
        }
        else if (EnvMan.CanSleep() && EverybodyIsTryingToSleep())
        {
            EnvMan.instance.SkipToMorning();
            m_sleeping = true;
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "SleepStart");
        }
    }

    bool EverybodyIsTryingToSleep()
    {
        var all = ZNet.instance.GetAllCharacterZDOS();
        return all.Count > 0 && all.All(z => z.GetBool(ZDOVars.s_inBed));
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public Dictionary<string, Vector3> m_locationIcons = new();
    public HashSet<Vector2i> m_loadedZones = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2i GetZone(Vector3 point) => new((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
    public bool IsZoneLoaded(Vector3 point) => m_loadedZones.Contains(GetZone(point));
    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name, out pos);
}

public class Heightmap
{
    /// <summary>
    /// Only four biome flags are declared in this stub, at the game's bit values; the game's enum
    /// also has others, such as Swamp (2), BlackForest (8) and Ocean (256).
    /// </summary>
    public enum Biome { None = 0, Meadows = 1, Mountain = 4, DeepNorth = 64 }
}

// The wave clock follows ZNet's time, so sped-up time also speeds the waves.
public class WaterVolume : MonoBehaviour
{
    public static float s_waterTime;
    public static float s_wrappedDayTimeSeconds;

    void Update() => UpdateWaterTime(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateWaterTime(float deltaTime)
    {
        float previous = s_wrappedDayTimeSeconds;
        s_wrappedDayTimeSeconds = (float)((ZNet.instance ? ZNet.instance.GetTimeSeconds() : previous + deltaTime) % 86400.0);
        float step = s_wrappedDayTimeSeconds - previous;
        s_waterTime += step < 0f ? step + 86400f : step;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) =>
        transform.position.y + (float)Math.Sin(s_waterTime + point.x * 0.1f) * waveFactor;
}

// A sudden change of water depth between two updates counts as an impact.
public class Ship : MonoBehaviour
{
    public float m_lastDepth = -9999f;
    public float m_lastUpdateWaterForceTime;
    public int m_waterImpacts;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWaterForce(float depth, float time)
    {
        if (m_lastDepth != -9999f && Math.Abs(depth - m_lastDepth) > 2f) m_waterImpacts++;
        m_lastDepth = depth;
        m_lastUpdateWaterForceTime = time;
    }
}

public sealed class Localization
{
    public static Localization instance { get; } = new();
    public Dictionary<string, string> m_translations = new();
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : m.Value);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
    public static Camera GetMainCamera() => Camera.main;
}
