/*
 * Exercises auto-doors at three levels. First, a hosted world where the player walks past a wooden
 * door and a drawbridge while the K key switches automation. Second, the pure DoorRules decisions
 * on which doors a mechanic may open. Third, the DoorTracker state machine, fed one DoorTick at a
 * time. In the world test, each step reads the networked state after three frames. The order of
 * the walks matters, because a door keeps its state until the player crosses its close distance.
 */
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Doors;
using Plugin = ZalraRia.Cylefen.Runtime.Plugin;

namespace Cylefen.Tests;

public class DoorTests
{
    [Fact]
    public void DoorsOpenAsPlayerWalksUp_CloseAsHeWalksAway_PerKindDistances_ToggleKey()
    {
        using var host = new PluginHost().World();
        var hud = host.Add<MessageHud>("hud");
        var door = host.Add<Door>("wood_door");
        var bridge = host.Add<Door>("piece_drawbridge", new Vector3(100f, 0f, 0f));
        // K is bound before the presses below, so those presses reach the toggle.
        Plugin.Settings.Entry(CylefenSettings.Doors.ToggleKey).BoxedValue = new KeyboardShortcut(KeyCode.K);
        // Moves the player along x, runs three frames and returns the door's state followed by the
        // bridge's, so "10" means door open and bridge shut. The bridge sits at x=100, so
        // Walk(97.5f) is 2.5 m from it. Walk(2f) stays "10" because 2 m lies between the 1.5 m
        // open distance and the 2.25 m close distance.
        string Walk(float x) { host.Player.transform.position = new Vector3(x, 0f, 0f); host.Frame(3); return State(door) + "" + State(bridge); }

        // Doors open at 1.5 m and close past 2.25 m; drawbridges open at 3 m and close past 4 m.
        Assert.Equal(new[] { "00", "10", "10", "00", "01", "01", "00" },
            new[] { Walk(5f), Walk(1.4f), Walk(2f), Walk(2.5f), Walk(97.5f), Walk(96.5f), Walk(95.5f) });

        // Holding K for a single frame flips EnableAutoDoor and posts a centre message on the HUD.
        Input.Press(KeyCode.K); host.Frame(); Input.Release(KeyCode.K);
        Assert.Equal(("Auto doors off", false), (hud.m_centerText, Plugin.Settings.Get(CylefenSettings.Doors.EnableAutoDoor)));
        // With automation off, standing 1 m from the shut door leaves it shut.
        Assert.Equal("00", Walk(1f));
        Input.Press(KeyCode.K); host.Frame(); Input.Release(KeyCode.K);
        Assert.Equal("Auto doors on", hud.m_centerText);
        // Turning automation back on opens the door from the same spot, without the player walking
        // away first.
        Assert.Equal("10", Walk(1f));
    }

    /// <summary>
    /// Reads the door's state from its ZDO; the walk test expects 0 for shut and 1 for open.
    /// </summary>
    static int State(Door door) => door.m_nview.GetZDO().GetInt(ZDOVars.s_state);

    [Fact]
    public void KeyDoorsNeedTheKindsKeyCheck_SelfMadeNeedsARealCreator_MechanicNamesOnly()
    {
        // Only creator, local id, ghost and the two trailing key flags vary; key sets both
        // trailing flags together.
        static DoorFacts Facts(long creator, long local, bool ghost = false, bool key = false) => new(true, ghost, true, creator, local, key, key);
        // A ghost door is refused even under OpenAllDoors.
        Assert.False(DoorRules.AutomationEnabled(AutomationMechanic.OpenAllDoors, false, false, Facts(0, 1, ghost: true)));
        Assert.False(DoorRules.AutomationEnabled(AutomationMechanic.OpenAllDoors, false, true, Facts(0, 1, key: true)));
        // Only the first boolean argument differs from the line above, and it alone decides
        // whether a door with the key flags set is automated.
        Assert.True(DoorRules.AutomationEnabled(AutomationMechanic.OpenAllDoors, true, true, Facts(0, 1, key: true)));
        // A creator of 0 is refused for self-made doors, even though it equals the local id of 0.
        Assert.False(DoorRules.AutomationEnabled(AutomationMechanic.OnlyOpenSelfmadeDoors, false, false, Facts(0, 0)));
        // Creator 2 and local 1: any player-made door qualifies.
        Assert.True(DoorRules.AutomationEnabled(AutomationMechanic.OnlyOpenAllPlayerMadeDoors, false, false, Facts(2, 1)));
        Assert.False(DoorRules.AutomationEnabled(AutomationMechanic.DoNotOpenAutomatically, false, false, Facts(1, 1)));
        // Parsing trims whitespace and ignores case.
        Assert.True(DoorRules.TryParseMechanic(" openalldoors ", out var mechanic));
        Assert.Equal(AutomationMechanic.OpenAllDoors, mechanic);
        // Numeric text is rejected, so enum ordinals do not parse as mechanics.
        Assert.False(DoorRules.TryParseMechanic("2", out _));
    }

    [Fact]
    public void TrackerTakesOpenDoors_HoldsThemForOthers_LetsGoOfDoorsOthersChanged()
    {
        var tracker = new DoorTracker();
        // Every tick uses open distance 2 and close distance 1; only the distance, state, other
        // and inverted values vary.
        DoorAction Step(double distance, int state, bool other = false, bool inverted = false) =>
            tracker.Step(new DoorTick(distance, 2f, 1f, true, state, inverted, true, other));
        Assert.Equal(DoorAction.None, Step(1.5, 1));
        Assert.Equal(DoorAction.None, Step(2.0, 1)); // the close distance is raised to the open one
        // Past the close distance, but with other set, the tracker holds the door it took at 1.5
        // m.
        Assert.Equal(DoorAction.None, Step(3, 1, other: true));
        // Without other, the same distance closes it.
        Assert.Equal(DoorAction.Close, Step(3, 1));

        // A shut door 1 m away is opened.
        Assert.Equal(DoorAction.Open, Step(1, 0));
        // The state moves from 1 to -1 while the player stands by. Since -1 is not what the
        // tracker set, walking away closes nothing and AutoOpened drops to false.
        Step(1, 1);
        Step(1, -1);
        Assert.Equal(DoorAction.None, Step(3, -1));
        Assert.False(tracker.AutoOpened);
        // With inverted set, a door reading 1 within reach yields Open, unlike the plain state-1
        // case at 58.
        Assert.Equal(DoorAction.Open, Step(1, 1, inverted: true));
    }
}
