/*
 * Runs the sleep module in a hosted world with peers 2 and 3, so the local player makes three
 * players. The tests put the local player and one peer to bed, then check the time boost, the HUD
 * caption, the saved boost total and the skip to morning. They also check that stations, plants,
 * pickables, waves and ships keep real speed while the clock is boosted. Frames of 0.1 s keep real
 * seconds easy to count against game seconds.
 */
using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Sleep;
using Plugin = ZalraRia.Cylefen.Runtime.Plugin;

namespace Cylefen.Tests;

public class SleepTests
{
    // Afternoon (scaled 0.6) unless another time is given: the game's own window is shut, Cylefen's (from noon) is open. Morning is at 1380 s.
    static PluginHost Afternoon(out ZDO sleeper, out ZDO awake, double netTime = 768)
    {
        var host = new PluginHost().World(netTime);
        sleeper = host.AddPeer(2);
        awake = host.AddPeer(3);
        host.Frame(5);
        return host;
    }

    // The local player and one peer lie down: 2 of 3 asleep gives the default extra rate 0.6 * 2/2 * 20 = 12.
    static void TwoOfThreeInBed(PluginHost host, ZDO sleeper)
    {
        // The local player attaches to the bed's spawn point with "attach_bed", while the peer is
        // marked asleep only through its s_inBed ZDO flag.
        var bed = host.Add<Bed>("bed");
        sleeper.Set(ZDOVars.s_inBed, true);
        host.Player.AttachStart(bed.m_spawnPoint, bed.gameObject, true, true, false, "attach_bed", Vector3.zero, null);
    }

    [Fact]
    public void PartialSleepBoostsTime_HudCountsTheSleepers_AllInBedSkipsToMorning_BoostTotalSavedWithWorld()
    {
        using var host = Afternoon(out var sleeper, out var awake).WithUi();
        var hud = host.Add<Hud>("hud");
        Assert.True(EnvMan.CanSleep());

        TwoOfThreeInBed(host, sleeper);
        double start = host.ZNet.GetTimeSeconds();
        // 50 frames of 0.1 s are 5 real seconds; subtracting those leaves the boost, about 12 × 5
        // = 60.
        host.Frame(50, 0.1f);
        double boost = host.ZNet.GetTimeSeconds() - start - 5.0;
        Assert.InRange(boost, 59.0, 61.0);
        var caption = hud.GetComponentsInChildren<TMP_Text>(true).Single(t => t.name == "Cylefen_SleepCaption");
        Assert.Equal("2/3 in bed   +100%", caption.text);

        host.ZNet.SaveWorld(false);
        // Saving the world writes the total to Meadworks/cylefen/<world id>.boost under the config
        // folder, and it parses back to the measured boost.
        var saved = File.ReadAllText(Path.Combine(host.ConfigDir, "Meadworks", "cylefen", PluginHost.WorldId + ".boost"));
        Assert.True(StationTimers.TryParseTotal(saved, out var total));
        Assert.Equal(boost, total, 3);

        // With all three in bed, SleepStart and SleepStop are each sent once, the clock lands just
        // past morning at 1380, and sleeping is no longer allowed.
        awake.Set(ZDOVars.s_inBed, true);
        host.Frame(200, 0.1f);
        var sent = ZRoutedRpc.instance.m_sent.Select(s => s.method).ToArray();
        Assert.Equal(new[] { "SleepStart", "SleepStop" }, sent);
        Assert.InRange(host.ZNet.GetTimeSeconds(), 1380.0, 1400.0);
        Assert.False(EnvMan.CanSleep());
    }

    [Theory] // with a fade the game's clock crosses morning; without one the boost lands on it
    [InlineData(3f)]
    [InlineData(0f)]
    public void BoostAddsNoTimeOnceMorningHasCome(float fade)
    {
        // Starting 80 s before morning lets the boost reach it well within the 150 frames.
        using var host = Afternoon(out var sleeper, out _, netTime: 1300);
        Plugin.Settings.Entry(CylefenSettings.Sleep.BoostFadeSeconds).BoxedValue = fade;
        TwoOfThreeInBed(host, sleeper);
        for (int frame = 0; frame < 150; frame++)
        {
            double before = host.ZNet.GetTimeSeconds();
            host.Frame(1, 0.1f);
            double after = host.ZNet.GetTimeSeconds();
            // Past 1380, each 0.1 s frame may add only its own real time (tolerance 0.0001), so no
            // boost spills into the morning.
            if (after > 1380.0) Assert.True(after - before < 0.1001, $"{before:0.000} -> {after:0.000}");
        }
        Assert.InRange(host.ZNet.GetTimeSeconds(), 1380.0, 1400.0);
    }

    [Fact]
    public void StationTimersKeepRealSpeedDuringBoost()
    {
        using var host = Afternoon(out var sleeper, out _);
        var smelter = host.Add<Smelter>("smelter");
        var cooking = host.Add<CookingStation>("cooking");
        var fermenter = host.Add<Fermenter>("fermenter");
        var plant = host.Add<Plant>("plant");
        var pickable = host.Add<Pickable>("bush");
        pickable.m_respawnTimeMinutes = 1f;
        fermenter.m_nview.InvokeRPC("RPC_AddItem", "mead");
        pickable.SetPicked(true);
        // Each timer is read once before lying down, so the readings after 100 frames cover those
        // 10 real seconds.
        smelter.GetDeltaTime(); cooking.GetDeltaTime(); plant.TimeSincePlanted();

        TwoOfThreeInBed(host, sleeper);
        host.Frame(100, 0.1f); // 10 real seconds, 130 game seconds
        // More than 120 game seconds pass, yet each station reports about 10 s.
        Assert.True(host.ZNet.GetTimeSeconds() - 768 > 120);
        Assert.InRange(smelter.GetDeltaTime(), 9.5, 10.5);
        Assert.InRange(cooking.GetDeltaTime(), 9.5f, 10.5f);
        Assert.InRange(fermenter.GetFermentationTime(), 9.5, 10.5);
        Assert.InRange(plant.TimeSincePlanted(), 9.5, 10.5);
        // The 1-minute respawn is not due after 10 real seconds, although over two game minutes
        // have passed.
        Assert.False(pickable.ShouldRespawn());
        Assert.True(pickable.GetPicked());
    }

    [Fact]
    public void OceanWavesKeepRealSpeed_SurfaceCalms_ShipTakesNoImpactDuringBoost()
    {
        using var host = Afternoon(out var sleeper, out _);
        var water = host.Add<WaterVolume>("water");
        var ship = host.Add<Ship>("ship");
        TwoOfThreeInBed(host, sleeper);
        var point = new Vector3(3f, 0f, 0f);
        float waves = 0f;
        // The wave time is recorded at frame 10, so the 30 frames after it measure 3 real seconds.
        for (int i = 0; i < 40; i++) { if (i == 10) waves = WaterVolume.s_waterTime; host.Frame(1, 0.1f); water.GetWaterSurface(point); }
        Assert.InRange(WaterVolume.s_waterTime - waves, 2.9f, 3.1f);
        float full = MathF.Sin(WaterVolume.s_waterTime + point.x * 0.1f);
        // During the boost, the surface reads half the full wave height at that point.
        Assert.Equal(full * 0.5f, water.GetWaterSurface(point), 3);

        ship.UpdateWaterForce(1f, 1f);
        // A deeper second reading records m_lastDepth 6 but counts no water impact.
        ship.UpdateWaterForce(6f, 2f);
        Assert.Equal(0, ship.m_waterImpacts);
        Assert.Equal(6f, ship.m_lastDepth);
    }
}
