/*
 * Checks the torch module: placed torches acting as heat sources without fuel or smoke, held-torch
 * wear by weather and biome, night-only scheduling with a keep-lit key, and the pure burn,
 * schedule and comfort rules. Scene registers the fire_pit, piece_groundtorch and Player prefabs
 * in a ZNetScene. PlacedTorch adds a collider and a Piece created by player 1, the id World gives
 * the local player.
 */
using System;
using UnityEngine;
using Xunit;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Torches;
using Plugin = ZalraRia.Cylefen.Runtime.Plugin;

namespace Cylefen.Tests;

public class TorchTests
{
    static void Set(CylefenSetting setting, object value) => Plugin.Settings.Entry(setting).BoxedValue = value;

    // The prefabs the runtime looks up: the campfire (its heat area), the torch piece and the player.
    static void Scene(PluginHost host)
    {
        var scene = host.Add<ZNetScene>("_ZNetScene");
        GameObject Prefab(string name, params Type[] parts)
        {
            var go = new GameObject(name);
            // Prefabs stay inactive under the scene, so their components do not run as live
            // objects.
            go.SetActive(false);
            go.transform.SetParent(scene.transform, false);
            foreach (var part in parts) go.AddComponent(part);
            scene.m_prefabs.Add(go);
            return go;
        }
        Prefab("fire_pit", typeof(EffectArea)).GetComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
        Prefab("piece_groundtorch", typeof(Fireplace), typeof(Piece));
        Prefab("Player", typeof(Player));
    }

    static Fireplace PlacedTorch(PluginHost host, Vector3 at)
    {
        var torch = host.Add<Fireplace>("piece_groundtorch", at);
        torch.gameObject.AddComponent<SphereCollider>();
        // Creator 1 is the local player's id.
        torch.gameObject.AddComponent<Piece>().SetCreator(1L);
        return torch;
    }

    [Fact]
    public void TorchesActAsFires_FuelFree_Smokeless_HeldTorchBurnsByWeatherAndBiome()
    {
        using var host = new PluginHost().World();
        Scene(host);
        var torch = PlacedTorch(host, new Vector3(20f, 0f, 0f));
        var smoke = new GameObject("smoke");
        smoke.transform.SetParent(torch.transform, false);
        var torchSmoke = smoke.AddComponent<SmokeSpawner>();
        var chimney = host.Add<SmokeSpawner>("chimney");
        var prefab = new GameObject("Torch");
        prefab.SetActive(false);
        prefab.transform.SetParent(host.Player.transform);
        var held = host.Player.m_rightItem = new ItemDrop.ItemData { m_dropPrefab = prefab };
        // 150 frames of 0.1 s are 15 real seconds.
        host.Frame(150, 0.1f);

        // A heat area is found 4 m from the placed torch, and another close to the player holding
        // the Torch item.
        Assert.NotNull(EffectArea.IsPointInsideArea(new Vector3(24f, 0f, 0f), EffectArea.Type.Heat));
        Assert.NotNull(EffectArea.IsPointInsideArea(new Vector3(0f, 0f, -1f), EffectArea.Type.Heat));
        Assert.Equal(3f, torch.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel));
        // The smoke spawner under a torch spawns nothing, while the freestanding chimney keeps
        // spawning.
        Assert.Equal(0, torchSmoke.m_spawned);
        Assert.InRange(chimney.m_spawned, 20, 40);

        // Drains one unit from the held torch and returns the durability actually lost.
        float Burn() { var before = held.m_durability; host.Player.DrainEquipedItemDurability(held, 1f); return before - held.m_durability; }
        // While FuelFreeFires is on, the held torch does not wear. Once it is off, a unit costs 1,
        // halved in Mountain or a ThunderStorm, and EndlessTorches brings it back to 0.
        Assert.Equal(0f, Burn());
        Set(CylefenSettings.Torches.FuelFreeFires, false);
        Assert.Equal(1f, Burn());
        host.Player.m_currentBiome = Heightmap.Biome.Mountain;
        Assert.Equal(0.5f, Burn());
        host.Player.m_currentBiome = Heightmap.Biome.Meadows;
        host.Env.m_currentEnv.m_name = "ThunderStorm";
        Assert.Equal(0.5f, Burn());
        Set(CylefenSettings.Torches.EndlessTorches, true);
        Assert.Equal(0f, Burn());
    }

    [Fact]
    public void NightOnlyTorchesGoOutByDay_HoverSaysSo_KeepLitKeyIsDecidedByTheHost()
    {
        // 600 s is daytime and 1150 s is night.
        using var host = new PluginHost().World(netTime: 600);
        var hud = host.Add<MessageHud>("hud");
        Scene(host);
        Set(CylefenSettings.Torches.TorchesNightOnly, true);
        var torch = PlacedTorch(host, new Vector3(3f, 0f, 0f));
        bool Lit(double time) { host.ZNet.SetNetTime(time); host.Frame(30); return torch.IsBurning(); }

        Assert.False(Lit(600));
        // The hover shows the fuel, the reason the torch is out and the O key for keeping it lit.
        Assert.Equal("$piece_fire\n( $piece_fire_fuel 3/10 )\nOut until nightfall\n[<color=yellow><b>O</b></color>] Keep lit", torch.GetHoverText());
        Assert.True(Lit(1150));
        Assert.False(Lit(600));

        // O is held for one frame, then one more frame runs before the HUD message is read.
        Input.Press(KeyCode.O); host.Frame(); Input.Release(KeyCode.O);
        host.Frame();
        Assert.Equal("This fire stays lit.", hud.m_centerText);
        Assert.True(Lit(600));
        // Kept lit at 600, the torch now offers the opposite choice.
        Assert.EndsWith("] Light at night only", torch.GetHoverText());
    }

    [Fact]
    public void BurnRules_EndlessWins_ExtraWeathers_RateClamped_BadDrainReadsZero()
    {
        var rules = new TorchBurnSettings(true, true, 0.5f, new[] { "Ashrain" });
        // With the last argument true, the drain is 0 whatever the weather and biome.
        Assert.Equal(0f, TorchBurn.Drain(1f, rules, "ThunderStorm", "Mountain", true));
        Assert.Equal(0.5f, TorchBurn.Drain(1f, rules, "Ashrain", "Meadows", false));
        // With rate 3, a drain of 2 in a storm yields 1, no more than half the drain.
        Assert.Equal(1f, TorchBurn.Drain(2f, new TorchBurnSettings(false, true, 3f), "ThunderStorm", "DeepNorth", false));
        // With the second flag false, a storm in Mountain leaves the drain unchanged.
        Assert.Equal(2f, TorchBurn.Drain(2f, new TorchBurnSettings(false, false, 0.2f), "ThunderStorm", "Mountain", false));
        // A NaN rate reads as 0.5.
        Assert.Equal(0.5f, new TorchBurnSettings(true, true, float.NaN).BurnRate);
        // A NaN drain with null weather and biome gives 0.
        Assert.Equal(0f, TorchBurn.Drain(float.NaN, rules, null, null, false));
    }

    [Fact]
    public void ScheduleRelightsOnlyWhatItDoused_WritesOnPhaseChangesOnly_NightWrapsMidnight()
    {
        var released = TorchSchedule.Step(false, true, false, TorchSchedule.Day, true);
        // The phase resets to 0 with a write and On true, so the torch the schedule released is
        // lit again.
        Assert.Equal((true, 0, (bool?)true), (released.Write, released.Phase, released.On));
        var kept = TorchSchedule.Step(true, true, true, TorchSchedule.Night, false);
        // A kept torch also resets its phase, but On stays null and its fire is untouched.
        Assert.Equal((true, 0, (bool?)null), (kept.Write, kept.Phase, kept.On));
        // Phase 0 with an unknown night gives no write, nor does a Night phase while it is still
        // night.
        Assert.False(TorchSchedule.Step(true, true, false, 0, null).Write);
        Assert.False(TorchSchedule.Step(true, true, false, TorchSchedule.Night, true).Write);
        // 0.1 lies before dawn at 0.28, so night wraps past midnight; a NaN fraction gives null.
        Assert.True(TorchSchedule.IsNight(0.1f, 0.28f, 0.72f));
        Assert.Null(TorchSchedule.IsNight(float.NaN, 0.28f, 0.72f));
        // 0.99 and 0.01 count as settled across the wrap; 0.5 and 0.6 do not.
        Assert.True(TorchSchedule.Settled(0.99f, 0.01f));
        Assert.False(TorchSchedule.Settled(0.5f, 0.6f));
    }

    [Fact]
    public void ComfortCountsTheFirePitAndListedPiecesExactly_ListsAreCleaned()
    {
        Assert.True(FireComfort.Placed("fire_pit"));
        // Names match exactly, so a different case is not counted.
        Assert.False(FireComfort.Placed("Piece_groundtorch"));
        Assert.False(FireComfort.Placed(null));
        // Trims names, drops empty and repeated ones, and keeps first-seen order.
        Assert.Equal("a,b", FirePieceList.Normalize(" a, ,b,a"));
        // Returns each name the predicate rejects, once.
        Assert.Equal(new[] { "a" }, FirePieceList.Unknown(new[] { "a", "b", "a" }, n => n == "b"));
    }
}
