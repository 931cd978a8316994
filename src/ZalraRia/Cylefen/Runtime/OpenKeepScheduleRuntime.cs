using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cylefen.Torches;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime;

/// <summary>Night-only fires: a listed fire a player built is lit at nightfall and put out at dawn.</summary>
public static class TorchScheduleRuntime
{
    /// <summary>
    /// The phase a fire's ZDO carries: 0 means the schedule has not touched it, and 1 means the
    /// schedule put it out for the night. Shutdown relights only fires at 1.
    /// </summary>
    public const string PhaseKey = "meadworks.cylefen.torch.phase";
    /// <summary>
    /// Set per fire by the keep-lit switch. While it is true, the hover offers "torch_schedule"
    /// instead of "torch_keep".
    /// </summary>
    public const string KeepKey  = "meadworks.cylefen.torch.keep";

    public const string SourceGuid = "milkyteam.openkeep";

    public static bool SourcePresent => Chainloader.PluginInfos.ContainsKey(SourceGuid);

    private static string listText;
    private static HashSet<int> listed = new HashSet<int>();
    /// <summary>
    /// Null until the first Tick, so the first Tick always reports or withdraws, whichever applies.
    /// </summary>
    private static bool? reportedSource;

    public static bool Enabled => Plugin.Settings != null
                               && CylefenModules.Active(CylefenModule.Torches)
                               && Plugin.Settings.Get<bool>(CylefenSettings.Torches.TorchesNightOnly)
                               // Two drivers on one fire fight over it every few seconds.
                               && !SourcePresent;

    internal static void Initialize(ProductRegistration registration)
    {
        TorchKeepCommands.Initialize(registration);
    }

    /// <summary>
    /// Compares by prefab hash, because a ZDO stores its prefab only as the stable hash of its
    /// name.
    /// </summary>
    internal static bool Listed(ZDO zdo)
    {
        if (zdo == null) return false;
        var text = Plugin.Settings?.Get<string>(CylefenSettings.Torches.TorchPieces) ?? "";
        // The hash set is rebuilt only when the setting text changes. An absent setting reads as
        // an empty list.
        if (text != listText)
        {
            listText = text;
            listed = new HashSet<int>(
                FirePieceList.Parse(text).Select(name => name.GetStableHashCode()));
        }
        return listed.Contains(zdo.GetPrefab());
    }

    /// <summary>A fire a player built; with <paramref name="mustOwn"/>, only one whose piece this
    /// client owns, since only the owner writes its ZDO.</summary>
    internal static bool PlayerFire(Fireplace fire, bool mustOwn)
    {
        // Ghost placement previews are never treated as fires.
        if (!fire || fire.gameObject.layer == Piece.s_ghostLayer) return false;
        var nview = fire.GetComponent<ZNetView>();
        var piece = fire.GetComponent<Piece>();
        return nview && nview.IsValid() && (!mustOwn || nview.IsOwner()) && piece
            && piece.IsPlacedByPlayer();
    }

    /// <summary>The switch is offered only on a player's fire on the night-only list, and only
    /// while the schedule is on.</summary>
    public static bool Switchable(Fireplace fire)
    {
        if (!Enabled || !PlayerFire(fire, false)) return false;
        var nview = fire.GetComponent<ZNetView>();
        return nview != null && nview.IsValid() && Listed(nview.GetZDO());
    }

    /// <summary>Whether it is night, <c>null</c> where there is no sky or time to read.</summary>
    public static bool? NightNow()
    {
        var env = EnvMan.instance;
        // Null means the caller must leave the fire as it is, not treat it as day.
        if (!env || !ZNet.instance || Plugin.Settings == null) return null;
        var now = env.GetDayFraction();
        if (!env.m_debugTimeOfDay)
        {
            var length = env.m_dayLengthSec;
            // The negated comparison also rejects NaN. A zero, negative or infinite day length
            // gives no time to read.
            if (!(length > 0f) || float.IsInfinity(length)) return null;
            // ZNet's time as a fraction of the day; for example, 1500 s into a 1200 s day gives
            // 0.25.
            var seconds = (float)(ZNet.instance.GetTimeSeconds() % length / length);
            // EnvMan's clock is checked against ZNet's own before a fire is switched by it.
            if (!TorchSchedule.Settled(now, env.RescaleDayFraction(seconds))) return null;
        }
        // The margin is set in hours. For example, 1 hour is 1/24 ≈ 0.042 of a day, taken off each
        // end of the night.
        var margin = Plugin.Settings.Get<float>(CylefenSettings.Torches.TorchMargin) / 24f;
        return TorchSchedule.IsNight(now,
            env.RescaleDayFraction(CylefenSeasons.Dawn + margin),
            env.RescaleDayFraction(1f - CylefenSeasons.Dawn - margin));
    }

    /// <summary>Called on each registered fire by the periodic refresh and by UpdateFireplace.</summary>
    public static void Apply(Fireplace fire)
    {
        // Only the owner writes the phase and sends the toggle, so a fire other clients also see
        // is switched by one client only.
        if (!PlayerFire(fire, true) || !ZNet.instance || !ZNetScene.instance) return;

        var nview = fire.GetComponent<ZNetView>();
        var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        if (zdo == null) return;

        var enabled = Enabled;
        var inList = Listed(zdo);
        var keep = zdo.GetBool(KeepKey);
        var phase = zdo.GetInt(PhaseKey);
        // With the schedule off there is no night reading, so Step gets null.
        var night = !Enabled ? null : NightNow();
        var change = TorchSchedule.Step(enabled, inList, keep, phase, night);
        // The ZDO is left untouched unless Step asks for a write, so unchanged fires cause no
        // network traffic.
        if (!change.Write) return;
        if (change.On is { } lit) SetOn(fire, lit);
        zdo.Set(PhaseKey, change.Phase);
    }

    internal static void SetOn(Fireplace fire, bool on)
    {
        var nview = fire.GetComponent<ZNetView>();
        if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
        // A missing state counts as lit (1). The toggle RPC is sent only when the current state
        // differs from the wanted one.
        if (nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1 != on)
            nview.InvokeRPC("RPC_ToggleOn");
    }

    /// <summary>Reports the schedule as stepping aside while OpenKeep is loaded and withdraws
    /// the report when it is not, then ticks the keep commands.</summary>
    internal static void Tick()
    {
        var present = SourcePresent;
        // Reports only on a change of presence, not on every call.
        if (reportedSource != present)
        {
            reportedSource = present;
            if (present)
                CyribexStepAside.ReportModule(Plugin.Guid, "torch_schedule",
                    new SourceMod(SourceGuid, "OpenKeep"));
            else
                CyribexStepAside.WithdrawModule(Plugin.Guid, "torch_schedule");
        }
        TorchKeepCommands.Tick();
    }

    /// <summary>Relights every fire the schedule had put out for the night and clears its phase.</summary>
    internal static void Shutdown()
    {
        TorchKeepCommands.Shutdown();
        // Iterates over a copy, since SetOn and the ZDO writes run while the registry may change.
        foreach (var fire in TorchRuntime.Registered.ToArray())
        {
            if (!PlayerFire(fire, true) || !ZNet.instance || !ZNetScene.instance) continue;
            var nview = fire.GetComponent<ZNetView>();
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) continue;
            // Relights only what the schedule itself put out. A fire the player doused keeps phase
            // 0 and stays out.
            if (zdo.GetInt(PhaseKey) == TorchSchedule.Day) SetOn(fire, true);
            if (zdo.GetInt(PhaseKey) != 0) zdo.Set(PhaseKey, 0);
        }
        // Clearing the cached text forces the list to be parsed again after a restart.
        listText = null;
        listed.Clear();
        reportedSource = null;
        // Only while the loader is still there to hear it.
        if (ZalraRia.Cyribex.Crucible.Plugin.IsReady)
            CyribexStepAside.WithdrawModule(Plugin.Guid, "torch_schedule");
    }
}

[HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
internal static class TorchScheduleHover
{
    [HarmonyPostfix]
    private static void Postfix(Fireplace __instance, ref string __result)
    {
        var player = Player.m_localPlayer;
        // The hint is shown only where the local player has ward access to the fire.
        if (string.IsNullOrEmpty(__result) || !player || Plugin.Settings == null
            || !TorchScheduleRuntime.Switchable(__instance)
            || !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;

        var nview = __instance.GetComponent<ZNetView>();
        var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        if (zdo == null) return;

        // A fire the schedule put out for the night says so.
        if (zdo.GetInt(TorchScheduleRuntime.PhaseKey) == TorchSchedule.Day
            && zdo.GetInt(ZDOVars.s_state, 1) != 1)
            __result += "\n" + CylefenText.Text("torch_nightfall");

        var key = Plugin.Settings.Shortcut(CylefenSettings.Torches.TorchSwitchKey);
        // With no key bound, no switch hint is shown.
        if (key.MainKey != KeyCode.None)
            __result += "\n[<color=yellow><b>" + string.Join(" + ", key.Modifiers
                .Select(k => k.ToString()).Concat(new[] { key.MainKey.ToString() })) + "</b></color>] "
                + CylefenText.Text(zdo.GetBool(TorchScheduleRuntime.KeepKey) ? "torch_schedule"
                                                                            : "torch_keep");
    }
}
