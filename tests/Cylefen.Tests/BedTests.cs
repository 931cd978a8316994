/*
 * Exercises the plugin's bed and respawn behaviour. Four tests each build a fresh PluginHost world
 * in a using block, place objects on the x axis, step frames with host.Frame and then check the
 * player, profile, map pins and HUD text. The host.Frame(n, dt) calls run n frames of dt seconds,
 * as the 50 × 0.1 = 5 s of the client test shows. Settings are switched through the static
 * Plugin.Settings, which is state shared across tests. The last two tests call RespawnWait and
 * AreaQuiet directly with chosen numbers, without a host.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cylefen.Beds;
using ZalraRia.Cylefen.Config;
using Plugin = ZalraRia.Cylefen.Runtime.Plugin;

namespace Cylefen.Tests;

public class BedTests
{
    /// <summary>
    /// Writes through the entry's boxed value, so any setting can be given a value of the matching
    /// type from one helper.
    /// </summary>
    static void Set(CylefenSetting setting, object value) => Plugin.Settings.Entry(setting).BoxedValue = value;
    /// <summary>
    /// Every bed sits on the x axis, so the distance between two beds is the difference of their x
    /// values.
    /// </summary>
    static Bed BedAt(PluginHost host, float x) => host.Add<Bed>("bed", new Vector3(x, 0f, 0f));

    [Fact]
    public void SleepsInAnotherPlayersBed_StaleEnemyWarningIsIgnored()
    {
        using var host = new PluginHost().World();
        var hud = host.Add<MessageHud>("hud");
        var fire = host.Add<EffectArea>("fire", new Vector3(10f, 0f, 0f));
        fire.m_type = EffectArea.Type.Heat;
        fire.gameObject.AddComponent<SphereCollider>().radius = 3f;
        var bed = BedAt(host, 10f);
        bed.m_nview.GetZDO().Set(ZDOVars.s_owner, 2L);
        // The greyling already targets the player but stands 90 m from the bed, and sleeping must
        // still be allowed.
        var greyling = host.Add<MonsterAI>("greyling", new Vector3(100f, 0f, 0f));
        greyling.gameObject.AddComponent<Character>().m_faction = Character.Faction.ForestMonsters;
        greyling.m_targetCreature = host.Player;
        host.Frame();

        Assert.Equal("$piece_bed_owned\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep", bed.GetHoverText());
        // Interact reports false, yet the player lies in the bed, ownership stays with 2 and no
        // spawn point is bound: sleeping in another's bed claims nothing.
        Assert.False(bed.Interact(host.Player, false, false));
        Assert.True(host.Player.InBed());
        Assert.Equal(2L, bed.GetOwner());
        Assert.False(host.Game.GetPlayerProfile().HaveCustomSpawnPoint());

        host.Player.AttachStop();
        // Now 10 m from the bed, so the next try is refused with the enemies-nearby message.
        greyling.transform.position = new Vector3(20f, 0f, 0f);
        Assert.False(bed.Interact(host.Player, false, false));
        Assert.False(host.Player.InBed());
        Assert.Equal("$msg_bedenemiesnearby", hud.m_centerText);
    }

    [Fact]
    public void DeathPicksNearestOwnedBed_MapChooserTakesAnother_OwnedBedsPinned_PlayerStandsUp()
    {
        using var host = new PluginHost().World();
        Set(CylefenSettings.Sleep.NearestOwnedBedRespawn, true);
        Set(CylefenSettings.Sleep.StandUpOnRespawn, true);
        var map = host.Add<Minimap>("map");
        var hud = host.Add<Hud>("hud");
        host.Add<Camera>("camera");
        var near = BedAt(host, 10f);
        var far = BedAt(host, 300f);
        // The far bed is claimed first and the near one last, which leaves both owned and the near
        // one bound, as the pin checks show.
        far.Interact(host.Player, false, false);
        near.Interact(host.Player, false, false);
        host.Frame(60);

        // The bound (near) bed has the game's pin, the other owned bed a yellow one.
        var pins = map.m_pins.Where(p => p.m_type == Minimap.PinType.Bed).OrderBy(p => p.m_pos.x).ToArray();
        Assert.Equal(new[] { 10f, 300f }, pins.Select(p => p.m_pos.x));
        Assert.Same(map.m_spawnPointPin, pins[0]);
        Assert.Equal(0.9f, pins[1].m_iconElement.color.g);

        // At x = 250 the player is 50 m from the far bed and 240 m from the near one, so death
        // should pick the far bed.
        host.Player.transform.position = new Vector3(250f, 0f, 0f);
        host.Frame();
        host.Player.OnDeath();
        host.Frame();
        Assert.Equal(far.GetSpawnPoint(), host.Game.GetPlayerProfile().GetCustomSpawnPoint());
        Assert.Equal(Minimap.MapMode.Large, map.m_mode);
        Assert.False(hud.m_loadingScreen.gameObject.activeSelf);
        Assert.StartsWith("<size=180%>Respawn in 30 s</size>\n", map.m_mapImageLarge.GetComponentsInChildren<TMP_Text>()
            .Single(t => t.name == "Cylefen.BedChoice.Label").text);

        // Aims the pointer at world (10, 0) by inverting the map scale. perPixel is the world x
        // covered by one pixel, so x 10 lies (10 − centre.x) / perPixel pixels right of 960. The
        // same scale is used on the other axis, where world z grows with screen y.
        var centre = map.ScreenToWorldPoint(new Vector3(960f, 540f));
        float perPixel = map.ScreenToWorldPoint(new Vector3(961f, 540f)).x - centre.x;
        ZInput.pointerPosition = new Vector3(960f + (10f - centre.x) / perPixel, 540f - centre.z / perPixel);
        map.OnMapLeftClick();
        // 200 frames of 0.1 s give 20 s of game time after the click.
        host.Frame(200, 0.1f);

        Assert.False(host.Player.IsDead());
        Assert.Equal(near.GetSpawnPoint(), host.Player.transform.position);
        Assert.NotEqual(Minimap.MapMode.Large, map.m_mode);
        // With StandUpOnRespawn the wake-up timer is −1 and the wakeup animation flag is off.
        Assert.Equal((-1f, false), (host.Player.m_wakeupTimer, host.Player.m_animator.GetBool("wakeup")));
    }

    [Fact]
    public void QuickRespawnShortensTheWaitNearTheBed()
    {
        using var host = new PluginHost().World();
        Set(CylefenSettings.Sleep.QuickRespawn, true);
        var bed = BedAt(host, 100f);
        bed.Interact(host.Player, false, false);
        host.Player.OnDeath();

        // 100 m of 1,000: death delay 10 x 2.7/18 = 1.5 s, loading 8 x 2.7/18 = 1.2 s (the game: 10 + 8 s).
        host.Frame(20, 0.1f);
        Assert.True(host.Player.IsDead());
        host.Frame(15, 0.1f);
        Assert.False(host.Player.IsDead());
        Assert.Equal(bed.GetSpawnPoint(), host.Player.transform.position);
        // The game's own load duration field keeps 8 s; the shorter wait does not overwrite it.
        Assert.Equal(8f, host.Game.m_respawnLoadDuration);
    }

    [Fact]
    public void AClientsQuickRespawnIsHeldWhileTheBedsAreaKeepsChanging()
    {
        using var host = new PluginHost().World();
        Set(CylefenSettings.Sleep.QuickRespawn, true);
        host.Add<ZoneSystem>("zones");
        var bed = BedAt(host, 100f);
        bed.Interact(host.Player, false, false);
        PluginHost.Session(SessionRole.RemoteClient);
        host.ZNet.m_isServer = false;
        host.Player.OnDeath();

        // Unheld, the player would be back after 1.5 + 1.2 s; the bed's area changes every frame for 5 s.
        for (int frame = 0; frame < 50; frame++) { bed.m_nview.GetZDO().Set("stirred", frame); host.Frame(1, 0.1f); }
        Assert.True(host.Player.IsDead());
        host.Frame(10, 0.1f);
        Assert.False(host.Player.IsDead());
    }

    [Fact]
    public void RespawnWaitCapsAtRange_NeverGoesNegative_InvalidInputKeepsTheGamesWait()
    {
        // A distance past the range gives 15 s here, and zero distance gives no death delay. A
        // third argument of −1 or a NaN distance returns a fixed wait (10 s and 8 s) instead of a
        // scaled one, and a negative distance leaves the load duration at the given 5 s.
        Assert.Equal(15f, RespawnWait.Seconds(5000, 5f));
        Assert.Equal(0f, RespawnWait.DeathDelay(0, 5f, 3));
        Assert.Equal(10f, RespawnWait.DeathDelay(500, 5f, -1));
        Assert.Equal(8f, RespawnWait.DeathDelay(double.NaN, 5f, 2));
        Assert.Equal(5f, RespawnWait.LoadDuration(-1, 5f));
    }

    [Fact]
    public void AreaSettlesAfterHalfASecondUnchanged_ChangeRestarts_BackwardClockStartsOver()
    {
        var quiet = new AreaQuiet();
        // The values first seen at time 0 are still unchanged at 0.5 s, so the area counts as
        // settled on that call.
        Assert.False(quiet.Observe(0, 3, 7, 1));
        Assert.False(quiet.Observe(0.25, 3, 7, 1));
        Assert.True(quiet.Observe(0.5, 3, 7, 1));
        Assert.True(quiet.Observe(0.55, 4, 7, 1)); // not due: the last verdict stands
        // Due again at 0.75 s, the change seen at 0.55 s makes the verdict false. At 1.0 s the
        // last value changes too.
        Assert.False(quiet.Observe(0.75, 4, 7, 1));
        Assert.False(quiet.Observe(1.0, 4, 7, 2));
        // Unchanged from 1.0 s to 1.5 s, so the area is settled again.
        Assert.True(quiet.Observe(1.5, 4, 7, 2));
        // A clock that goes back, from 1.5 s to 1.0 s, starts over; a NaN time also leaves the
        // area unsettled.
        Assert.False(quiet.Observe(1.0, 4, 7, 2));
        Assert.False(quiet.Observe(double.NaN, 4, 7, 2));
        Assert.False(quiet.Settled);
    }
}
